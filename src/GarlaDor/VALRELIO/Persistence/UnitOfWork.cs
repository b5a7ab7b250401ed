/*
 * Coordinates one shared EF Core ApplicationDbContext for teacher, school class, student, offering
 * and ad-hoc offering data. The constructor builds one repository per entity over that context,
 * and the load methods read through those repositories into ObservableCollections that views bind
 * to. A full load clears the change tracker and replaces every collection. LoadEntityTypeAsync
 * reloads one type under the DbGate semaphore, detaches that type's tracked instances, and
 * repoints navigations of other tracked entities to the new instances, so the object graph stays
 * on one copy. Collections are swapped under a lock and announced through PropertyChanged, and
 * transaction helpers run caller code, save, then commit or roll back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VALRELIO.Entities;
using GarlaDor.Extensions;
using GarlaDor.Repositories;
using GarlaDor.Repositories.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace VALRELIO.Persistence
{
    /// <summary>
    /// Implements INotifyPropertyChanged itself, so bindings to the Collection properties see
    /// whole-collection replacements.
    /// </summary>
    public class UnitOfWork : IUnitOfWork, IDisposable, System.ComponentModel.INotifyPropertyChanged
    {
        private readonly ApplicationDbContext _context;
        private readonly ILogger<UnitOfWork> _logger;
        private bool _disposed;
        /// <summary>
        /// Set while a load runs. Each load method checks it and returns early with a warning
        /// instead of starting a second load, and each resets it in its finally block.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Guards only the assignment of the collection fields. PropertyChanged is always raised
        /// after the lock has been left.
        /// </summary>
        private readonly object _lockObject = new();
        /// <summary>
        /// Has a count of one, so one LoadEntityTypeAsync runs at a time. It is exposed through
        /// DbGate so other code can take the same gate around its own use of the shared context.
        /// LoadDataAsync and LoadFreshDataAsync do not wait on it.
        /// </summary>
        private readonly SemaphoreSlim _dbGate = new(1, 1);

        private ObservableCollection<Teacher> _teachers;
        private ObservableCollection<Student> _students;
        private ObservableCollection<SchoolClass> _schoolClasses;
        private ObservableCollection<Offering> _offerings;
        private ObservableCollection<AdHocOffering> _adHocOfferings;

        public SemaphoreSlim DbGate => _dbGate;

        public event EventHandler<EntityTypeChangedEventArgs>? EntityTypeChanged;

        /// <summary>
        /// Every repository receives the same context instance, so entities read by any of them end
        /// up in the one change tracker that the rewiring methods enumerate. The collections stay
        /// empty until a load method runs.
        /// </summary>
        public UnitOfWork(
            ApplicationDbContext context,
            ILogger<UnitOfWork> logger,
            ILogger<TeacherRepository> teacherLogger,
            ILogger<SchoolClassRepository> classLogger,
            ILogger<StudentRepository> studentLogger,
            ILogger<Repository<Offering, ApplicationDbContext>> offeringLogger,
            ILogger<Repository<OfferingTypeLabels, ApplicationDbContext>> labelsLogger,
            ILogger<Repository<AdHocOffering, ApplicationDbContext>> adHocOfferingLogger)
        {
            _context = context;
            _logger = logger;

            // Initialize repositories, each with its own logger
            Teachers = new TeacherRepository(context, teacherLogger);
            SchoolClasses = new SchoolClassRepository(context, classLogger);
            Students = new StudentRepository(context, studentLogger);
            Offerings = new Repository<Offering, ApplicationDbContext>(context, offeringLogger);
            // This repository is exposed by its concrete type, not through IRepository, and takes
            // the logger typed for the generic repository over OfferingTypeLabels.
            OfferingTypeLabels = new OfferingTypeLabelsRepository(context, labelsLogger);
            AdHocOfferings = new Repository<AdHocOffering, ApplicationDbContext>(context, adHocOfferingLogger);

            // Initialize collections - NOT loaded during registration
            _teachers = new ObservableCollection<Teacher>();
            _students = new ObservableCollection<Student>();
            _schoolClasses = new ObservableCollection<SchoolClass>();
            _offerings = new ObservableCollection<Offering>();
            _adHocOfferings = new ObservableCollection<AdHocOffering>();
        }

        // Repositories
        public IRepository<Teacher> Teachers { get; }
        public IRepository<SchoolClass> SchoolClasses { get; }
        public IRepository<Student> Students { get; }
        public IRepository<Offering> Offerings { get; }
        public IRepository<AdHocOffering> AdHocOfferings { get; }
        public OfferingTypeLabelsRepository OfferingTypeLabels { get; }

        // Collections for UI binding
        public ObservableCollection<Teacher> TeachersCollection
        {
            get => _teachers;
            // The private setters raise PropertyChanged, but the load methods assign the backing
            // fields directly and raise the notification themselves.
            private set { _teachers = value; OnPropertyChanged(nameof(TeachersCollection)); }
        }

        public ObservableCollection<Student> StudentsCollection
        {
            get => _students;
            private set { _students = value; OnPropertyChanged(nameof(StudentsCollection)); }
        }

        public ObservableCollection<SchoolClass> SchoolClassesCollection
        {
            get => _schoolClasses;
            private set { _schoolClasses = value; OnPropertyChanged(nameof(SchoolClassesCollection)); }
        }

        public ObservableCollection<Offering> OfferingsCollection
        {
            get => _offerings;
            private set { _offerings = value; OnPropertyChanged(nameof(OfferingsCollection)); }
        }

        public ObservableCollection<AdHocOffering> AdHocOfferingsCollection
        {
            get => _adHocOfferings;
            private set { _adHocOfferings = value; OnPropertyChanged(nameof(AdHocOfferingsCollection)); }
        }

        /// <summary>
        /// Central method to load all data from database
        /// </summary>
        public async Task LoadDataAsync()
        {
            // Returns without loading when another load holds the flag, so an awaiting caller can
            // resume before any data has changed.
            if (_isLoading)
            {
                _logger.LogWarning("LoadDataAsync called while already loading");
                return;
            }

            try
            {
                _isLoading = true;
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                _logger.LogInformation("Starte Datenladen aus Datenbank...");

                // WebDAV-Connection-Layer vor dem Laden einmalig neu aufbauen.
                await _context.CycleWebDavConnectionAsync(_logger);

                // Clear ChangeTracker to ensure fresh data from database
                _context.ChangeTracker.Clear();
                _logger.LogDebug("Change-Tracker geleert für frisches Laden");

                // The five reads are awaited one after another because a single DbContext does not
                // support parallel operations.
                var teachers = (await Teachers.GetAllAsync()).ToList();
                var schoolClasses = (await SchoolClasses.GetAllAsync()).ToList();
                var offerings = (await Offerings.GetAllAsync()).ToList();
                var adHocOfferings = (await AdHocOfferings.GetAllAsync()).ToList();

                var students = (await Students.GetAllAsync()).ToList();

                lock (_lockObject)
                {
                    // Each type gets a new collection instance instead of a cleared and refilled
                    // one, so bound views switch over on the PropertyChanged calls below rather
                    // than through per-item CollectionChanged events.
                    _teachers = new ObservableCollection<Teacher>(teachers);
                    _schoolClasses = new ObservableCollection<SchoolClass>(schoolClasses);
                    _offerings = new ObservableCollection<Offering>(offerings);
                    _adHocOfferings = new ObservableCollection<AdHocOffering>(adHocOfferings);
                    _students = new ObservableCollection<Student>(students);
                }

                // Notifications are raised after the lock is released, so handlers that read the
                // collections do not run while it is held.
                OnPropertyChanged(nameof(TeachersCollection));
                OnPropertyChanged(nameof(SchoolClassesCollection));
                OnPropertyChanged(nameof(OfferingsCollection));
                OnPropertyChanged(nameof(AdHocOfferingsCollection));
                OnPropertyChanged(nameof(StudentsCollection));

                stopwatch.Stop();
                _logger.LogInformation(" Datenladen abgeschlossen in {ElapsedMs}ms. Geladen: {Teachers} Lehrkräfte, {Students} Kinder, {Classes} Klassen, {Offerings} Angebote",
                    stopwatch.ElapsedMilliseconds, teachers.Count, students.Count, schoolClasses.Count, offerings.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Laden der Daten in UnitOfWork");
                // Failures are logged and rethrown unchanged, and the finally block still clears
                // the flag so a later load can start.
                throw;
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// Loads all data from database without relying on prior state
        /// </summary>
        public async Task LoadFreshDataAsync()
        {
            if (_isLoading)
            {
                _logger.LogWarning("LoadFreshDataAsync called while already loading");
                return;
            }

            try
            {
                _isLoading = true;
                _logger.LogInformation("Starte vollständiges Neuladen der Daten (Fresh)...");

                // The flag is cleared again before delegating because LoadDataAsync checks it and
                // would otherwise return at once. The method therefore amounts to a log line plus
                // a full LoadDataAsync.
                _isLoading = false;
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Fresh-Load der Daten");
                throw;
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// Loads a specific entity type only
        /// </summary>
        public async Task LoadEntityTypeAsync<T>() where T : BaseEntity
        {
            // _dbGate serialisiert DB-Reads auf dem gemeinsamen Context.
            await _dbGate.WaitAsync();

            try
            {
                // When a full load holds the flag, this returns without reloading or raising
                // EntityTypeChanged, and the outer finally still releases the gate.
                if (_isLoading)
                {
                    _logger.LogWarning("LoadEntityTypeAsync<{EntityType}> called while already loading", typeof(T).Name);
                    return;
                }

                try
                {
                    _isLoading = true;
                    var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                    _logger.LogInformation("🔄 Lade {EntityType} aus Datenbank...", typeof(T).Name);

                    // Discard pending local changes so that a later SaveChanges does not
                    // write stale tracked state back over the freshly loaded rows.
                    _context.DetachPendingChanges();

                    // WebDAV-Connection-Layer vor dem Laden einmalig neu aufbauen.
                    await _context.CycleWebDavConnectionAsync(_logger);

                    // Detach all tracked entities of this type to avoid stale data
                    var trackedEntries = _context.ChangeTracker
                        .Entries<T>()
                        .ToList();

                    // If GetAllAsync runs a tracking query, EF Core identity resolution would
                    // return the already tracked instances with their old values. Detaching them
                    // first lets the reload produce new objects. The entries are copied to a list
                    // first because changing State alters the tracker being enumerated.
                    foreach (var entry in trackedEntries)
                    {
                        entry.State = EntityState.Detached;
                    }

                    _logger.LogDebug("{Count} getrackte {EntityType} detached", trackedEntries.Count, typeof(T).Name);

                    // Load only the specific entity type
                    if (typeof(T) == typeof(Student))
                    {
                        var students = (await Students.GetAllAsync()).ToList();
                        await UpdateStudentsCollectionAsync(students);
                    }
                    else if (typeof(T) == typeof(Teacher))
                    {
                        var teachers = (await Teachers.GetAllAsync()).ToList();
                        // Rewiring happens before the collection swap, so tracked classes and
                        // offerings already point at the new teacher objects when listeners see
                        // TeachersCollection change.
                        RewireTeacherNavigations(teachers);
                        await UpdateTeachersCollectionAsync(teachers);
                    }
                    else if (typeof(T) == typeof(SchoolClass))
                    {
                        var schoolClasses = (await SchoolClasses.GetAllAsync()).ToList();
                        RewireSchoolClassNavigations(schoolClasses);
                        await UpdateSchoolClassesCollectionAsync(schoolClasses);
                    }
                    else if (typeof(T) == typeof(Offering))
                    {
                        var offerings = (await Offerings.GetAllAsync()).ToList();
                        // Offering rewiring walks tracked students' participation lists, because
                        // those participations hold the Offering navigation.
                        RewireStudentOfferingNavigations(offerings);
                        await UpdateOfferingsCollectionAsync(offerings);
                    }
                    else if (typeof(T) == typeof(AdHocOffering))
                    {
                        var adHocOfferings = (await AdHocOfferings.GetAllAsync()).ToList();
                        await UpdateAdHocOfferingsCollectionAsync(adHocOfferings);
                    }
                    else
                    {
                        // Any other type reaches this branch after the detach steps above have
                        // already run. The exception is logged and rethrown by the catch below.
                        throw new NotSupportedException($"Entity type {typeof(T).Name} is not supported for selective loading");
                    }

                    stopwatch.Stop();
                    _logger.LogInformation("✅ {EntityType} geladen in {ElapsedMs}ms", typeof(T).Name, stopwatch.ElapsedMilliseconds);

                    // Fire event so listeners can update their collections
                    EntityTypeChanged?.Invoke(this, new EntityTypeChangedEventArgs
                    {
                        EntityType = typeof(T),
                        Operation = "Load"
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "❌ Fehler beim Laden von {EntityType}", typeof(T).Name);
                    throw;
                }
                finally
                {
                    _isLoading = false;
                }
            }
            finally
            {
                // Released in the outermost finally, so the gate is freed on early return, on
                // NotSupportedException and on any load failure.
                _dbGate.Release();
            }
        }

        /// <summary>
        /// Runs an action with EF Core change detection temporarily disabled. Client-side rewiring
        /// only fixes CLR navigation properties and must not mark tracked entities as Modified.
        /// </summary>
        private void WithoutAutoDetect(Action action)
        {
            // The earlier setting is saved and restored in finally rather than forced back to
            // true. A caller that had already disabled detection keeps it disabled, even if the
            // action throws.
            var previous = _context.ChangeTracker.AutoDetectChangesEnabled;
            _context.ChangeTracker.AutoDetectChangesEnabled = false;
            try
            {
                action();
            }
            finally
            {
                _context.ChangeTracker.AutoDetectChangesEnabled = previous;
            }
        }

        private void RewireStudentOfferingNavigations(List<Offering> offerings)
        {
            // An empty reload leaves the existing participation references untouched.
            if (offerings == null || offerings.Count == 0) return;

            // If two offerings share an Id, the later one in the list wins.
            var offeringsById = new Dictionary<int, Offering>(offerings.Count);
            foreach (var o in offerings)
                offeringsById[o.Id] = o;

            WithoutAutoDetect(() =>
            {
            // Only students currently tracked by the context are visited. Each one's current
            // participations and its five weekday lists of old participations are rewired with the
            // same lookup.
            foreach (var entry in _context.ChangeTracker.Entries<Student>())
            {
                var student = entry.Entity;
                RewireParticipationOfferings(student.Participations, offeringsById);
                RewireParticipationOfferings(student.OldParticipationsMonday, offeringsById);
                RewireParticipationOfferings(student.OldParticipationsTuesday, offeringsById);
                RewireParticipationOfferings(student.OldParticipationsWednesday, offeringsById);
                RewireParticipationOfferings(student.OldParticipationsThursday, offeringsById);
                RewireParticipationOfferings(student.OldParticipationsFriday, offeringsById);
            }
            });
        }

        /// <summary>
        /// Setzt Participation.Offering-Navigation auf dasselbe gecachte Offering-Objekt wie
        /// OfferingsCollection, identifiziert ueber OfferingId.
        /// </summary>
        private static void RewireParticipationOfferings(
            IEnumerable<Participation>? participations,
            Dictionary<int, Offering> offeringsById)
        {
            // A null list is skipped.
            if (participations is null) return;

            foreach (var p in participations)
            {
                // Ist OfferingId nicht gesetzt, wird die Id der Offering-Navigation verwendet.
                var offeringId = p.OfferingId != 0 ? p.OfferingId : p.Offering?.Id ?? 0;
                // Example: with OfferingId 0 and a navigation to an offering with Id 7, the lookup
                // uses 7. If the reloaded list holds an offering 7 that is a different object, the
                // navigation is replaced by it. Ids missing from the reload, and an Id of 0, leave
                // the navigation as it is.
                if (offeringId != 0 && offeringsById.TryGetValue(offeringId, out var cachedOffering) && (p.Offering is null || !ReferenceEquals(p.Offering, cachedOffering)))
                {
                    p.Offering = cachedOffering;
                }
            }
        }

        /// <summary>
        /// Haengt SchoolClass-Navigationen der getrackten Entities auf dieselben Instanzen um,
        /// auf die SchoolClassesCollection zeigt.
        /// </summary>
        private void RewireSchoolClassNavigations(List<SchoolClass> schoolClasses)
        {
            if (schoolClasses == null || schoolClasses.Count == 0) return;

            var byId = new Dictionary<int, SchoolClass>(schoolClasses.Count);
            foreach (var sc in schoolClasses)
                byId[sc.Id] = sc;

            WithoutAutoDetect(() =>
            {
            foreach (var entry in _context.ChangeTracker.Entries<Student>())
            {
                var s = entry.Entity;
                // Students with SchoolClassId 0 are skipped. The join entities below are looked up
                // by their SchoolClassId without that check.
                if (s.SchoolClassId != 0 && byId.TryGetValue(s.SchoolClassId, out var cached) &&
                    !ReferenceEquals(s.SchoolClass, cached))
                {
                    s.SchoolClass = cached;
                }
            }

                // Join rows linking offerings and ad-hoc offerings to classes are repointed too,
                // so offerings reached through them show the same class objects as
                // SchoolClassesCollection.
                foreach (var entry in _context.ChangeTracker.Entries<OfferingSchoolClass>())
                {
                    var link = entry.Entity;
                    if (byId.TryGetValue(link.SchoolClassId, out var cached) &&
                        !ReferenceEquals(link.SchoolClass, cached))
                    {
                        link.SchoolClass = cached;
                    }
                }

                foreach (var entry in _context.ChangeTracker.Entries<AdHocOfferingSchoolClass>())
                {
                    var link = entry.Entity;
                    if (byId.TryGetValue(link.SchoolClassId, out var cached) &&
                        !ReferenceEquals(link.SchoolClass, cached))
                    {
                        link.SchoolClass = cached;
                    }
                }
            });
        }

        private void RewireTeacherNavigations(List<Teacher> teachers)
        {
            if (teachers == null || teachers.Count == 0) return;

            var byId = new Dictionary<int, Teacher>(teachers.Count);
            foreach (var t in teachers)
                byId[t.Id] = t;

            WithoutAutoDetect(() =>
            {
            foreach (var entry in _context.ChangeTracker.Entries<SchoolClass>())
            {
                var sc = entry.Entity;
                // TeacherId is nullable. The pattern match skips entities without a teacher and
                // leaves their Teacher navigation unchanged.
                if (sc.TeacherId is int teacherId && byId.TryGetValue(teacherId, out var cached) &&
                    !ReferenceEquals(sc.Teacher, cached))
                {
                    sc.Teacher = cached;
                }
            }

            // Offerings and ad-hoc offerings each carry their own TeacherId and are rewired the
            // same way as classes.
            foreach (var entry in _context.ChangeTracker.Entries<Offering>())
            {
                var offering = entry.Entity;
                if (offering.TeacherId is int teacherId && byId.TryGetValue(teacherId, out var cached) &&
                    !ReferenceEquals(offering.Teacher, cached))
                {
                    offering.Teacher = cached;
                }
            }

            foreach (var entry in _context.ChangeTracker.Entries<AdHocOffering>())
            {
                var offering = entry.Entity;
                if (offering.TeacherId is int teacherId && byId.TryGetValue(teacherId, out var cached) &&
                    !ReferenceEquals(offering.Teacher, cached))
                {
                    offering.Teacher = cached;
                }
            }
            });
        }

        /// <summary>
        /// Update students collection by replacing items
        /// </summary>
        private Task UpdateStudentsCollectionAsync(List<Student> students)
        {
            // The work is synchronous, and the returned task is already completed when
            // LoadEntityTypeAsync awaits it.
            lock (_lockObject)
            {
                _students = new ObservableCollection<Student>(students);
            }

            // Raised outside the lock, as in LoadDataAsync.
            OnPropertyChanged(nameof(StudentsCollection));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Update teachers collection by replacing items
        /// </summary>
        private Task UpdateTeachersCollectionAsync(List<Teacher> teachers)
        {
            // Same swap-then-notify pattern as UpdateStudentsCollectionAsync, which the remaining
            // update methods also follow.
            lock (_lockObject)
            {
                _teachers = new ObservableCollection<Teacher>(teachers);
            }

            OnPropertyChanged(nameof(TeachersCollection));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Update school classes collection by replacing items
        /// </summary>
        private Task UpdateSchoolClassesCollectionAsync(List<SchoolClass> schoolClasses)
        {
            lock (_lockObject)
            {
                _schoolClasses = new ObservableCollection<SchoolClass>(schoolClasses);
            }

            OnPropertyChanged(nameof(SchoolClassesCollection));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Update offerings collection by replacing items
        /// </summary>
        private Task UpdateOfferingsCollectionAsync(List<Offering> offerings)
        {
            lock (_lockObject)
            {
                _offerings = new ObservableCollection<Offering>(offerings);
            }

            OnPropertyChanged(nameof(OfferingsCollection));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Update ad-hoc offerings collection by replacing items
        /// </summary>
        private Task UpdateAdHocOfferingsCollectionAsync(List<AdHocOffering> adHocOfferings)
        {
            lock (_lockObject)
            {
                _adHocOfferings = new ObservableCollection<AdHocOffering>(adHocOfferings);
            }

            OnPropertyChanged(nameof(AdHocOfferingsCollection));
            return Task.CompletedTask;
        }

        public async Task<int> SaveChangesAsync()
        {
            try
            {
                // Retry on transient SQLite errors.
                var result = await SqliteRetryHelper.ExecuteWithRetryAsync(
                    () => _context.SaveChangesAsync(),
                    _logger);

                // The count is the number of state entries written, as returned by the context
                // through the retry helper.
                _logger.LogInformation("Saved {Count} changes to database", result);
                return result;
            }
            catch (DbUpdateConcurrencyException ex)
            {
                // This catch must stay ahead of the DbUpdateException one, because
                // DbUpdateConcurrencyException derives from DbUpdateException and would otherwise
                // be handled as a general update error.
                _logger.LogError(ex, "Concurrency error while saving changes");
                throw new InvalidOperationException(
                    "Der Datensatz wurde zwischenzeitlich von einem anderen Benutzer geändert. " +
                    "Bitte laden Sie die Daten neu und versuchen Sie es erneut.", ex);
            }
            catch (DbUpdateException ex)
            {
                _logger.LogError(ex, "Database update error");
                // Only the inner exception's message goes into the user-facing text, so with no
                // inner exception the text ends after the colon. The original exception stays
                // attached as InnerException.
                throw new InvalidOperationException($"Fehler beim Speichern der Daten: {ex.InnerException?.Message}", ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving changes");
                // Any other exception is logged and rethrown without wrapping.
                throw;
            }
        }

        public async Task RunInTransactionAsync(Func<ApplicationDbContext, Task> action)
        {
            // The using declaration disposes the transaction when the method exits, after commit
            // or rollback.
            using var transaction = await _context.Database.BeginTransactionAsync();

            try
            {
                // The action receives the shared context. Pending changes are saved here before
                // commit by calling the context directly, not through the retry helper used by
                // SaveChangesAsync.
                await action(_context);
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
                _logger.LogInformation("Transaction committed successfully");
            }
            catch (Exception ex)
            {
                // Rollback covers failures in the action, the save and the commit, and the
                // exception is then rethrown. Rolling back the database transaction does not reset
                // the change tracker.
                await transaction.RollbackAsync();
                _logger.LogError(ex, "Transaction rolled back due to error");
                throw;
            }
        }

        public void RunInTransaction(Action<ApplicationDbContext> action)
        {
            // Synchronous counterpart of RunInTransactionAsync, with the same save, commit and
            // rollback order.
            using var transaction = _context.Database.BeginTransaction();

            try
            {
                action(_context);
                _context.SaveChanges();
                transaction.Commit();
                _logger.LogInformation("Transaction committed successfully");
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                _logger.LogError(ex, "Transaction rolled back due to error");
                throw;
            }
        }

        public ApplicationDbContext GetDbContext()
        {
            // Returns the same instance that the repositories and the rewiring passes use, so
            // changes made through it are picked up by the next save.
            return _context;
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Raised on the calling thread, which for the load methods is whichever thread resumed
            // after their awaits.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // The context arrived through the constructor but is disposed here, so neither
                    // GetDbContext nor the repositories can use it afterwards. The _disposed flag
                    // makes repeated calls do nothing.
                    _context.Dispose();
                }
                _disposed = true;
            }
        }
    }
}

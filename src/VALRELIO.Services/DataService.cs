/*
 * Acts as the application's data facade: entity CRUD, batch and bulk deletes, school-year and
 * class changes, raw SQL and SQLite backup and restore all go through it. Teachers, classes,
 * students, offerings and ad-hoc offerings use repositories on the injected unit of work.
 * Participations and raw SQL run directly on its shared DbContext through
 * ExecuteAdvancedOperationAsync, which serialises access via the unit of work's DbGate with a
 * reentrant depth counter per async flow. Multi-step deletes run inside RunInTransactionAsync,
 * which passes this same instance back as IDataService. Unit-of-work events are re-raised with
 * this service as sender.
 */
using VALRELIO.Entities;
using GarlaDor.Repositories;
using GarlaDor.Repositories.Context;
using GarlaDor.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace VALRELIO.Services
{
    /// <summary>
    /// Implements IDataService over one unit of work that it takes ownership of: Dispose
    /// unsubscribes from the unit of work's events and then disposes it, so the unit of work must
    /// not be shared with another owner that disposes it too.
    /// </summary>
    public class DataService : IDataService, IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Supplies the repositories, the shared DbContext, the DbGate, transactions, the
        /// observable collections and the change events this service forwards.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        /// <summary>
        /// Teacher documents use this separate repository instead of the unit of work, and their
        /// methods below neither log nor pass through the DbGate.
        /// </summary>
        private readonly TeacherDocumentRepository _teacherDocuments;
        private readonly ILogger<DataService> _logger;
        private readonly ILoggerFactory _loggerFactory;
        /// <summary>
        /// Set at the end of Dispose(bool) whether or not cleanup ran, so a second Dispose call
        /// skips unsubscribing and disposing the unit of work again.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Raised with this service as sender whenever the unit of work raises PropertyChanged;
        /// stays silent if the unit of work does not implement INotifyPropertyChanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Carries both the forwarded unit-of-work notifications and the ones this class raises
        /// itself for student mutations, so a single student change can reach subscribers twice if
        /// the repository also reports it.
        /// </summary>
        public event EventHandler<EntityTypeChangedEventArgs> EntityTypeChanged;

        /// <summary>
        /// Nesting depth of WithDbGateAsync in the current logical async flow. AsyncLocal gives
        /// every concurrent flow its own value starting at 0, so separate flows compete for the
        /// gate while nested calls inside one flow see a depth above 0 and skip waiting.
        /// </summary>
        private readonly AsyncLocal<int> _dbGateDepth = new AsyncLocal<int>();

        /// <summary>
        /// Throws ArgumentNullException for any null dependency before subscribing, so a half-built
        /// instance never holds event subscriptions; the handlers attached here are removed again
        /// in Dispose(bool).
        /// </summary>
        public DataService(IUnitOfWork unitOfWork, TeacherDocumentRepository teacherDocuments, ILogger<DataService> logger, ILoggerFactory loggerFactory)
        {
            _unitOfWork = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
            _teacherDocuments = teacherDocuments ?? throw new ArgumentNullException(nameof(teacherDocuments));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            
            // Weiterleiten der Events vom UnitOfWork
            _unitOfWork.EntityTypeChanged += OnEntityTypeChanged;
            // The PropertyChanged subscription is optional because IUnitOfWork itself is not
            // required to implement INotifyPropertyChanged; the same type check is repeated in
            // Dispose so only an attached handler is detached.
            if (_unitOfWork is INotifyPropertyChanged npc)
            {
                npc.PropertyChanged += OnUnitOfWorkPropertyChanged;
            }
            
            _logger.LogDebug("DataService initialized");
        }

        #region Teacher CRUD Operations

        /// <summary>
        /// Every CRUD method in this region follows one pattern: log the call, await the matching
        /// repository on the unit of work, and on failure log the exception and rethrow it with a
        /// bare throw so callers see the original exception and stack trace.
        /// </summary>
        public async Task<Teacher> GetTeacherByIdAsync(int id)
        {
            try
            {
                _logger.LogDebug("Getting teacher by ID: {TeacherId}", id);
                return await _unitOfWork.Teachers.GetByIdAsync(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting teacher by ID: {TeacherId}", id);
                throw;
            }
        }

        public async Task<IEnumerable<Teacher>> GetAllTeachersAsync()
        {
            try
            {
                _logger.LogDebug("Getting all teachers");
                return await _unitOfWork.Teachers.GetAllAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all teachers");
                throw;
            }
        }

        /// <summary>
        /// Same wrapper as GetAllTeachersAsync except that it calls the repository's
        /// GetAllFreshAsync; any result or caching behaviour comes entirely from that repository
        /// call.
        /// </summary>
        public async Task<IEnumerable<Teacher>> GetAllTeachersFreshAsync()
        {
            try
            {
                _logger.LogDebug("Getting all teachers fresh");
                return await _unitOfWork.Teachers.GetAllFreshAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all teachers fresh");
                throw;
            }
        }

        /// <summary>
        /// Returns the entity the repository hands back from AddAsync, not necessarily the instance
        /// passed in; callers should use the returned object when they need the stored key.
        /// </summary>
        public async Task<Teacher> AddTeacherAsync(Teacher teacher)
        {
            try
            {
                _logger.LogInformation("Adding new teacher: {TeacherName}", teacher.Name);
                return await _unitOfWork.Teachers.AddAsync(teacher);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding teacher: {TeacherName}", teacher.Name);
                throw;
            }
        }

        public async Task UpdateTeacherAsync(Teacher teacher)
        {
            try
            {
                _logger.LogInformation("Updating teacher: {TeacherName} (ID: {TeacherId})", 
                    teacher.Name, teacher.Id);
                await _unitOfWork.Teachers.UpdateAsync(teacher);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating teacher: {TeacherName} (ID: {TeacherId})", 
                    teacher.Name, teacher.Id);
                throw;
            }
        }

        /// <summary>
        /// Deletes only the teacher row through the repository; callers that must also remove
        /// dependent data call DeleteTeacherRelatedEntitiesAsync as a separate step and choose the
        /// order themselves.
        /// </summary>
        public async Task DeleteTeacherAsync(int id)
        {
            try
            {
                _logger.LogInformation("Deleting teacher with ID: {TeacherId}", id);
                await _unitOfWork.Teachers.DeleteAsync(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting teacher with ID: {TeacherId}", id);
                throw;
            }
        }

        public async Task<bool> TeacherExistsAsync(int id)
        {
            try
            {
                _logger.LogDebug("Checking if teacher exists: {TeacherId}", id);
                return await _unitOfWork.Teachers.ExistsAsync(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking if teacher exists: {TeacherId}", id);
                throw;
            }
        }

        public async Task DeleteTeacherRelatedEntitiesAsync(int id)
        {
            try
            {
                _logger.LogInformation("Deleting related entities for teacher: {TeacherId}", id);
                await _unitOfWork.Teachers.DeleteRelatedEntitiesAsync(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting related entities for teacher: {TeacherId}", id);
                throw;
            }
        }

        /// <summary>
        /// Returns document metadata only; the file bytes are loaded on demand per document through
        /// GetTeacherDocumentContentAsync, so listing a teacher's documents does not pull every
        /// file into memory.
        /// </summary>
        public async Task<IReadOnlyList<TeacherDocumentInfo>> GetTeacherDocumentsAsync(int teacherId)
        {
            return await _teacherDocuments.GetInfosByTeacherIdAsync(teacherId);
        }

        /// <summary>
        /// Fetches the stored bytes for a single document id; whatever the repository returns for
        /// an unknown id is passed through unchanged.
        /// </summary>
        public async Task<byte[]> GetTeacherDocumentContentAsync(int documentId)
        {
            return await _teacherDocuments.GetContentAsync(documentId);
        }

        /// <summary>
        /// Rejects a null document up front, stamps a missing upload time, persists through the
        /// document repository and converts the saved entity into the lighter TeacherDocumentInfo
        /// shape returned to the caller.
        /// </summary>
        public async Task<TeacherDocumentInfo> AddTeacherDocumentAsync(TeacherDocument document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            // default(DateTime) means the caller set no time; it is replaced with the local
            // DateTime.Now, while a time already set by the caller is stored unchanged.
            if (document.UploadedAt == default)
            {
                document.UploadedAt = DateTime.Now;
            }
            var saved = await _teacherDocuments.AddAsync(document);
            // Builds the result from the entity the repository returned, so the Id comes from the
            // saved record, and only metadata fields are copied into the info object.
            return new TeacherDocumentInfo
            {
                Id = saved.Id,
                TeacherId = saved.TeacherId,
                Title = saved.Title,
                FileName = saved.FileName,
                ContentType = saved.ContentType,
                FileSize = saved.FileSize,
                UploadedAt = saved.UploadedAt
            };
        }

        public async Task UpdateTeacherDocumentTitleAsync(int documentId, string title)
        {
            await _teacherDocuments.UpdateTitleAsync(documentId, title);
        }

        public async Task DeleteTeacherDocumentAsync(int documentId)
        {
            await _teacherDocuments.DeleteAsync(documentId);
        }

        /// <summary>
        /// Synchronous wrapper over the repository's ClearCache, with the same log-and-rethrow
        /// handling as the asynchronous members.
        /// </summary>
        public void ClearTeacherCache()
        {
            try
            {
                _logger.LogDebug("Clearing teacher cache");
                _unitOfWork.Teachers.ClearCache();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing teacher cache");
                throw;
            }
        }

        #endregion

        #region SchoolClass CRUD Operations

        /// <summary>
        /// SchoolClass members mirror the teacher pattern exactly: log, delegate to
        /// _unitOfWork.SchoolClasses and rethrow any exception after logging it.
        /// </summary>
        public async Task<SchoolClass> GetSchoolClassByIdAsync(int id)
        {
            try
            {
                _logger.LogDebug("Getting school class by ID: {SchoolClassId}", id);
                return await _unitOfWork.SchoolClasses.GetByIdAsync(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting school class by ID: {SchoolClassId}", id);
                throw;
            }
        }

        public async Task<IEnumerable<SchoolClass>> GetAllSchoolClassesAsync()
        {
            try
            {
                _logger.LogDebug("Getting all school classes");
                return await _unitOfWork.SchoolClasses.GetAllAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all school classes");
                throw;
            }
        }

        public async Task<IEnumerable<SchoolClass>> GetAllSchoolClassesFreshAsync()
        {
            try
            {
                _logger.LogDebug("Getting all school classes fresh");
                return await _unitOfWork.SchoolClasses.GetAllFreshAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all school classes fresh");
                throw;
            }
        }

        public async Task<SchoolClass> AddSchoolClassAsync(SchoolClass schoolClass)
        {
            try
            {
                _logger.LogInformation("Adding new school class: {SchoolClassName}", schoolClass.Name);
                return await _unitOfWork.SchoolClasses.AddAsync(schoolClass);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding school class: {SchoolClassName}", schoolClass.Name);
                throw;
            }
        }

        public async Task UpdateSchoolClassAsync(SchoolClass schoolClass)
        {
            try
            {
                _logger.LogInformation("Updating school class: {SchoolClassName} (ID: {SchoolClassId})", 
                    schoolClass.Name, schoolClass.Id);
                await _unitOfWork.SchoolClasses.UpdateAsync(schoolClass);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating school class: {SchoolClassName} (ID: {SchoolClassId})", 
                    schoolClass.Name, schoolClass.Id);
                throw;
            }
        }

        /// <summary>
        /// Also used once per class by DeleteSchoolClassesWithStudentsInternalAsync during a class
        /// change, so anything the repository's DeleteAsync removes along with a class applies
        /// there as well.
        /// </summary>
        public async Task DeleteSchoolClassAsync(int id)
        {
            try
            {
                _logger.LogInformation("Deleting school class with ID: {SchoolClassId}", id);
                await _unitOfWork.SchoolClasses.DeleteAsync(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting school class with ID: {SchoolClassId}", id);
                throw;
            }
        }

        public async Task<bool> SchoolClassExistsAsync(int id)
        {
            try
            {
                _logger.LogDebug("Checking if school class exists: {SchoolClassId}", id);
                return await _unitOfWork.SchoolClasses.ExistsAsync(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking if school class exists: {SchoolClassId}", id);
                throw;
            }
        }

        public async Task DeleteSchoolClassRelatedEntitiesAsync(int id)
        {
            try
            {
                _logger.LogInformation("Deleting related entities for school class: {SchoolClassId}", id);
                await _unitOfWork.SchoolClasses.DeleteRelatedEntitiesAsync(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting related entities for school class: {SchoolClassId}", id);
                throw;
            }
        }

        public void ClearSchoolClassCache()
        {
            try
            {
                _logger.LogDebug("Clearing school class cache");
                _unitOfWork.SchoolClasses.ClearCache();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing school class cache");
                throw;
            }
        }

        #endregion

        #region Student CRUD Operations

        /// <summary>
        /// Student members follow the same delegate-and-rethrow pattern, but every successful add,
        /// update or delete additionally raises EntityTypeChanged for Student via
        /// RaiseStudentsChanged.
        /// </summary>
        public async Task<Student> GetStudentByIdAsync(int id)
        {
            try
            {
                _logger.LogDebug("Getting student by ID: {StudentId}", id);
                return await _unitOfWork.Students.GetByIdAsync(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting student by ID: {StudentId}", id);
                throw;
            }
        }

        public async Task<IEnumerable<Student>> GetAllStudentsAsync()
        {
            try
            {
                _logger.LogDebug("Getting all students");
                return await _unitOfWork.Students.GetAllAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all students");
                throw;
            }
        }

        public async Task<IEnumerable<Student>> GetAllStudentsFreshAsync()
        {
            try
            {
                _logger.LogDebug("Getting all students fresh");
                return await _unitOfWork.Students.GetAllFreshAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all students fresh");
                throw;
            }
        }

        /// <summary>
        /// Raises EntityTypeChanged directly with EntityType typeof(Student) and the given
        /// operation name ("Add", "Update" or "Delete"), independent of any event the unit of work
        /// raises on its own.
        /// </summary>
        private void RaiseStudentsChanged(string operation)
        {
            // Raise the event manually so that subscribers are notified about student changes.
            EntityTypeChanged?.Invoke(this, new EntityTypeChangedEventArgs
            {
                EntityType = typeof(Student),
                Operation = operation
            });
        }

        /// <summary>
        /// The notification is raised only after AddAsync has completed; if the repository throws,
        /// control jumps to the catch block and no "Add" event is sent.
        /// </summary>
        public async Task<Student> AddStudentAsync(Student student)
        {
            try
            {
                _logger.LogInformation("Adding new student: {StudentName}", student.FirstName + " " + student.LastName);
                var result = await _unitOfWork.Students.AddAsync(student);
                RaiseStudentsChanged("Add");
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding student: {StudentName}", student.FirstName + " " + student.LastName);
                throw;
            }
        }

        /// <summary>
        /// Saves one student per call and then raises "Update"; for bulk changes
        /// UpdateStudentsAsync or UpdateStudentOnlineRegistrationFieldsAsync avoid a save per
        /// student.
        /// </summary>
        public async Task UpdateStudentAsync(Student student)
        {
            try
            {
                _logger.LogInformation("Updating student: {StudentName} (ID: {StudentId})", 
                    student.FirstName + " " + student.LastName, student.Id);
                await _unitOfWork.Students.UpdateAsync(student);
                RaiseStudentsChanged("Update");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating student: {StudentName} (ID: {StudentId})", 
                    student.FirstName + " " + student.LastName, student.Id);
                throw;
            }
        }

        /// <summary>
        /// Persistiert nur die Online-Anmeldungs-Felder (InvitationSentAt/OnlineRegCode/OnlineRegUrl) mehrerer
        /// Kinder in einem einzigen SaveChanges. Anders als UpdateStudentAsync (ein Save pro Kind) fasst dies
        /// alle Kinder eines Massen-Vorgangs (Einladungen drucken / per Mail senden) in EINEM
        /// Speichervorgang zusammen. Der benötigte SQL-Gate wird über <see cref="WithDbGateAsync"/> angefordert.
        /// </summary>
        public async Task UpdateStudentOnlineRegistrationFieldsAsync(IEnumerable<Student> students)
        {
            // Filters out null entries and unsaved students (Id 0 or below) and keeps one instance
            // per Id, the last one supplied. Example: [A(Id 3), B(Id 0), C(Id 3)] gives [C]. A
            // null input yields an empty list instead of throwing.
            var studentList = students?.Where(s => s != null && s.Id > 0)
                .GroupBy(s => s.Id)
                .Select(g => g.Last())
                .ToList() ?? new List<Student>();
            // With nothing left to save the method returns before taking the gate, saving or
            // raising any event.
            if (studentList.Count == 0) return;

            try
            {
                _logger.LogInformation("BATCH: Aktualisiere Online-Anmelde-Felder für {Count} Kinder (ein Speichervorgang)", studentList.Count);
                // The lookup, field assignment and SaveChanges all run under the DbGate, so no
                // other flow can use the shared DbContext between loading the entities and saving
                // them.
                await WithDbGateAsync(async () =>
                {
                    // The unit of work's shared context; its local Students view is the set the
                    // code assigner below works against.
                    var context = _unitOfWork.GetDbContext();
                    // Entities ggf. erst laden, damit beim Speichern codeloser Kinder deren eigene
                    // Codenummer(n) aus der DB mit einbezogen werden (Kollisionserkennung).
                    var existingIds = studentList.Select(s => s.Id).ToList();
                    // Context.Students.Local holds only entities already tracked, so this picks
                    // the requested ids not yet tracked. Example: requested [3, 7, 9] with 3 and 9
                    // tracked gives missingIds [7].
                    var missingIds = existingIds.Where(id => context.Students.Local.All(s => s.Id != id)).ToList();
                    if (missingIds.Count > 0)
                    {
                        // The query result is discarded on purpose: running it makes the context
                        // track those students, so they appear in context.Students.Local for the
                        // assigner below.
                        await context.Students.Where(s => missingIds.Contains(s.Id)).ToListAsync();
                    }

                    // Receives all tracked students plus the batch to update, so codes already
                    // held by other tracked students can be taken into account while the batch's
                    // fields are set.
                    StudentOnlineCodeAssigner.ApplyOnlineRegistrationFields(context.Students.Local, studentList);
                    // One SaveChangesAsync for the whole batch; called inside the gate that
                    // WithDbGateAsync already holds.
                    await _unitOfWork.SaveChangesAsync();
                });
                // Raised once per batch and outside the gate, after the save succeeded; a failed
                // save skips it because the exception leaves the try block first.
                RaiseStudentsChanged("Update");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating online registration fields for {Count} students", studentList.Count);
                throw;
            }
        }

        /// <summary>
        /// Raises "Delete" only after the repository delete completes; dependent rows are left to
        /// DeleteStudentRelatedEntitiesAsync or to DeleteStudentWithParticipationsAsync.
        /// </summary>
        public async Task DeleteStudentAsync(int id)
        {
            try
            {
                _logger.LogInformation("Deleting student with ID: {StudentId}", id);
                await _unitOfWork.Students.DeleteAsync(id);
                RaiseStudentsChanged("Delete");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting student with ID: {StudentId}", id);
                throw;
            }
        }

        public async Task<bool> StudentExistsAsync(int id)
        {
            try
            {
                _logger.LogDebug("Checking if student exists: {StudentId}", id);
                return await _unitOfWork.Students.ExistsAsync(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking if student exists: {StudentId}", id);
                throw;
            }
        }

        /// <summary>
        /// Unlike the other student mutations this raises no EntityTypeChanged event of its own.
        /// </summary>
        public async Task DeleteStudentRelatedEntitiesAsync(int id)
        {
            try
            {
                _logger.LogInformation("Deleting related entities for student: {StudentId}", id);
                await _unitOfWork.Students.DeleteRelatedEntitiesAsync(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting related entities for student: {StudentId}", id);
                throw;
            }
        }

        public void ClearStudentCache()
        {
            try
            {
                _logger.LogDebug("Clearing student cache");
                _unitOfWork.Students.ClearCache();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing student cache");
                throw;
            }
        }

        #endregion

        #region Offering CRUD Operations

        /// <summary>
        /// Offering members use the same log, delegate and rethrow pattern against
        /// _unitOfWork.Offerings, without any extra change events.
        /// </summary>
        public async Task<Offering> GetOfferingByIdAsync(int id)
        {
            try
            {
                _logger.LogDebug("Getting offering by ID: {OfferingId}", id);
                return await _unitOfWork.Offerings.GetByIdAsync(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting offering by ID: {OfferingId}", id);
                throw;
            }
        }

        public async Task<IEnumerable<Offering>> GetAllOfferingsAsync()
        {
            try
            {
                _logger.LogDebug("Getting all offerings");
                return await _unitOfWork.Offerings.GetAllAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all offerings");
                throw;
            }
        }

        public async Task<IEnumerable<Offering>> GetAllOfferingsFreshAsync()
        {
            try
            {
                _logger.LogDebug("Getting all offerings fresh");
                return await _unitOfWork.Offerings.GetAllFreshAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all offerings fresh");
                throw;
            }
        }

        public async Task<Offering> AddOfferingAsync(Offering offering)
        {
            try
            {
                _logger.LogInformation("Adding new offering: {OfferingName}", offering.Name);
                return await _unitOfWork.Offerings.AddAsync(offering);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding offering: {OfferingName}", offering.Name);
                throw;
            }
        }

        public async Task UpdateOfferingAsync(Offering offering)
        {
            try
            {
                _logger.LogInformation("Updating offering: {OfferingName} (ID: {OfferingId})", 
                    offering.Name, offering.Id);
                await _unitOfWork.Offerings.UpdateAsync(offering);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating offering: {OfferingName} (ID: {OfferingId})", 
                    offering.Name, offering.Id);
                throw;
            }
        }

        public async Task DeleteOfferingAsync(int id)
        {
            try
            {
                _logger.LogInformation("Deleting offering with ID: {OfferingId}", id);
                await _unitOfWork.Offerings.DeleteAsync(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting offering with ID: {OfferingId}", id);
                throw;
            }
        }

        public async Task<bool> OfferingExistsAsync(int id)
        {
            try
            {
                _logger.LogDebug("Checking if offering exists: {OfferingId}", id);
                return await _unitOfWork.Offerings.ExistsAsync(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking if offering exists: {OfferingId}", id);
                throw;
            }
        }

        public async Task DeleteOfferingRelatedEntitiesAsync(int id)
        {
            try
            {
                _logger.LogInformation("Deleting related entities for offering: {OfferingId}", id);
                await _unitOfWork.Offerings.DeleteRelatedEntitiesAsync(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting related entities for offering: {OfferingId}", id);
                throw;
            }
        }

        public void ClearOfferingCache()
        {
            try
            {
                _logger.LogDebug("Clearing offering cache");
                _unitOfWork.Offerings.ClearCache();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing offering cache");
                throw;
            }
        }

        #endregion

        #region AdHocOffering CRUD Operations

        /// <summary>
        /// The ad-hoc offering set is smaller than the others: it has get, add, update, delete and
        /// exists, but no related-entity delete and no cache clear.
        /// </summary>
        public async Task<AdHocOffering> GetAdHocOfferingByIdAsync(int id)
        {
            try
            {
                _logger.LogDebug("Getting ad-hoc offering by ID: {AdHocOfferingId}", id);
                return await _unitOfWork.AdHocOfferings.GetByIdAsync(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting ad-hoc offering by ID: {AdHocOfferingId}", id);
                throw;
            }
        }

        public async Task<IEnumerable<AdHocOffering>> GetAllAdHocOfferingsAsync()
        {
            try
            {
                _logger.LogDebug("Getting all ad-hoc offerings");
                return await _unitOfWork.AdHocOfferings.GetAllAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all ad-hoc offerings");
                throw;
            }
        }

        public async Task<IEnumerable<AdHocOffering>> GetAllAdHocOfferingsFreshAsync()
        {
            try
            {
                _logger.LogDebug("Getting all ad-hoc offerings fresh");
                return await _unitOfWork.AdHocOfferings.GetAllFreshAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all ad-hoc offerings fresh");
                throw;
            }
        }

        public async Task<AdHocOffering> AddAdHocOfferingAsync(AdHocOffering adHocOffering)
        {
            try
            {
                _logger.LogInformation("Adding new ad-hoc offering: {AdHocOfferingName}", adHocOffering.Name);
                return await _unitOfWork.AdHocOfferings.AddAsync(adHocOffering);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding ad-hoc offering: {AdHocOfferingName}", adHocOffering.Name);
                throw;
            }
        }

        public async Task UpdateAdHocOfferingAsync(AdHocOffering adHocOffering)
        {
            try
            {
                _logger.LogInformation("Updating ad-hoc offering: {AdHocOfferingName} (ID: {AdHocOfferingId})", 
                    adHocOffering.Name, adHocOffering.Id);
                await _unitOfWork.AdHocOfferings.UpdateAsync(adHocOffering);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating ad-hoc offering: {AdHocOfferingName} (ID: {AdHocOfferingId})", 
                    adHocOffering.Name, adHocOffering.Id);
                throw;
            }
        }

        public async Task DeleteAdHocOfferingAsync(int id)
        {
            try
            {
                _logger.LogInformation("Deleting ad-hoc offering with ID: {AdHocOfferingId}", id);
                await _unitOfWork.AdHocOfferings.DeleteAsync(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting ad-hoc offering with ID: {AdHocOfferingId}", id);
                throw;
            }
        }

        public async Task<bool> AdHocOfferingExistsAsync(int id)
        {
            try
            {
                _logger.LogDebug("Checking if ad-hoc offering exists: {AdHocOfferingId}", id);
                return await _unitOfWork.AdHocOfferings.ExistsAsync(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking if ad-hoc offering exists: {AdHocOfferingId}", id);
                throw;
            }
        }

        #endregion

        #region Participation CRUD Operations

        /// <summary>
        /// Participations have no repository here; every participation member works on the
        /// DbContext through ExecuteAdvancedOperationAsync and so runs under the DbGate.
        /// </summary>
        public async Task<Participation> GetParticipationByIdAsync(int id)
        {
            try
            {
                _logger.LogDebug("Getting participation by ID: {ParticipationId}", id);
                return await ExecuteAdvancedOperationAsync(async context =>
                {
                    // FindAsync returns an entity already tracked by the shared context without
                    // querying; otherwise it queries by key and returns null when no row matches.
                    return await context.Participations.FindAsync(id);
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting participation by ID: {ParticipationId}", id);
                throw;
            }
        }

        public async Task<IEnumerable<Participation>> GetAllParticipationsAsync()
        {
            try
            {
                _logger.LogDebug("Getting all participations");
                return await ExecuteAdvancedOperationAsync(async context =>
                {
                    // Returns every participation row without related navigation properties.
                    return await context.Participations.ToListAsync();
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all participations");
                throw;
            }
        }

        public async Task<IEnumerable<Participation>> GetAllParticipationsFreshAsync()
        {
            try
            {
                _logger.LogDebug("Getting all participations fresh");
                return await ExecuteAdvancedOperationAsync(async context =>
                {
                    // ChangeTracker.Clear detaches every tracked entity of every type on the
                    // shared context, not only participations, so entities other code has loaded
                    // through this context are no longer tracked afterwards.
                    context.ChangeTracker.Clear();
                    return await context.Participations.ToListAsync();
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all participations fresh");
                throw;
            }
        }

        public async Task<Participation> AddParticipationAsync(Participation participation)
        {
            try
            {
                _logger.LogInformation("Adding new participation: Student {StudentId} to Offering {OfferingId}", 
                    participation.StudentId, participation.OfferingId);
                return await ExecuteAdvancedOperationAsync(async context =>
                {
                    // Add marks the instance as new and SaveChangesAsync inserts it; EF Core
                    // writes store-generated keys back into the same instance, which is why it is
                    // returned as is.
                    context.Participations.Add(participation);
                    await context.SaveChangesAsync();
                    return participation;
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding participation: Student {StudentId} to Offering {OfferingId}", 
                    participation.StudentId, participation.OfferingId);
                throw;
            }
        }

        public async Task UpdateParticipationAsync(Participation participation)
        {
            try
            {
                _logger.LogInformation("Updating participation: ID {ParticipationId}", participation.Id);
                await ExecuteAdvancedOperationAsync(async context =>
                {
                    // Update attaches the passed instance and marks it Modified, so every mapped
                    // column is written, not only those that changed.
                    context.Participations.Update(participation);
                    await context.SaveChangesAsync();
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating participation: ID {ParticipationId}", participation.Id);
                throw;
            }
        }

        public async Task DeleteParticipationAsync(int id)
        {
            try
            {
                _logger.LogInformation("Deleting participation with ID: {ParticipationId}", id);
                await ExecuteAdvancedOperationAsync(async context =>
                {
                    // A missing id is not an error: the method completes without saving anything.
                    var participation = await context.Participations.FindAsync(id);
                    if (participation != null)
                    {
                        context.Participations.Remove(participation);
                        await context.SaveChangesAsync();
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting participation with ID: {ParticipationId}", id);
                throw;
            }
        }

        public async Task<bool> ParticipationExistsAsync(int id)
        {
            try
            {
                _logger.LogDebug("Checking if participation exists: {ParticipationId}", id);
                return await ExecuteAdvancedOperationAsync(async context =>
                {
                    // AnyAsync asks the database with a key predicate, so entities added to the
                    // context but not yet saved are not counted.
                    return await context.Participations.AnyAsync(p => p.Id == id);
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking if participation exists: {ParticipationId}", id);
                throw;
            }
        }

        /// <summary>
        /// Accepts any id and performs no database work; it only writes the log entry.
        /// </summary>
        public async Task DeleteParticipationRelatedEntitiesAsync(int id)
        {
            try
            {
                _logger.LogInformation("Deleting related entities for participation: {ParticipationId}", id);
                // Participations haben normalerweise keine weiteren verwandten Entitäten zu löschen
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting related entities for participation: {ParticipationId}", id);
                throw;
            }
        }

        /// <summary>
        /// Detaches only the Participation entries from the shared context and leaves other tracked
        /// types in place, unlike the ChangeTracker.Clear call in GetAllParticipationsFreshAsync.
        /// </summary>
        public void ClearParticipationCache()
        {
            try
            {
                _logger.LogDebug("Clearing participation cache");
                ExecuteAdvancedOperation(context =>
                {
                    // Use ChangeTracker to detach entities instead of calling Detach directly
                    var entries = context.ChangeTracker.Entries<Participation>().ToList();
                    // Entries are copied with ToList first, so setting states in the loop does not
                    // change the tracker's entry sequence while it is being enumerated.
                    foreach (var entry in entries)
                    {
                        entry.State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing participation cache");
                throw;
            }
        }

        /// <summary>
        /// Loads every participation into the tracker and removes them with one SaveChanges, all
        /// inside RunInTransactionAsync; RemoveRange needs tracked instances, which is why the rows
        /// are loaded first.
        /// </summary>
        public async Task ClearAllParticipationsAsync()
        {
            try
            {
                _logger.LogInformation("Clearing all participations from database");
                await RunInTransactionAsync(async (service) =>
                {
                    await service.ExecuteAdvancedOperationAsync(async context =>
                    {
                        var allParticipations = await context.Participations.ToListAsync();
                        context.Participations.RemoveRange(allParticipations);
                        await context.SaveChangesAsync();
                    });
                });
                _logger.LogInformation("All participations cleared successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing all participations");
                throw;
            }
        }

        #endregion

        #region Batch Operations

        /// <summary>
        /// Gets participations by student ID.
        /// </summary>
        public async Task<IEnumerable<Participation>> GetParticipationsByStudentIdAsync(int studentId)
        {
            try
            {
                _logger.LogDebug("Getting participations for student: {StudentId}", studentId);
                // Include loads each participation's Offering in the same query, so callers can
                // read offering data without further lookups.
                return await ExecuteAdvancedOperationAsync(async context =>
                {
                    return await context.Participations
                        .Where(p => p.StudentId == studentId)
                        .Include(p => p.Offering)
                        .ToListAsync();
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting participations for student: {StudentId}", studentId);
                throw;
            }
        }

        public async Task<IEnumerable<Participation>> GetParticipationsByOfferingIdAsync(int offeringId)
        {
            try
            {
                _logger.LogDebug("Getting participations for offering: {OfferingId}", offeringId);
                // Include brings along each participation's Student.
                return await ExecuteAdvancedOperationAsync(async context =>
                {
                    return await context.Participations
                        .Where(p => p.OfferingId == offeringId)
                        .Include(p => p.Student)
                        .ToListAsync();
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting participations for offering: {OfferingId}", offeringId);
                throw;
            }
        }

        /// <summary>
        /// Adds multiple participations in a single batch operation.
        /// </summary>
        public async Task<IEnumerable<Participation>> AddParticipationsAsync(IEnumerable<Participation> participations)
        {
            try
            {
                // The input is materialised once, so a lazily evaluated sequence is not run again
                // for the emptiness check, the log count and AddRangeAsync.
                var participationList = participations.ToList();
                // An empty batch returns an empty sequence without touching the context or taking
                // the gate.
                if (!participationList.Any()) return Enumerable.Empty<Participation>();

                _logger.LogInformation("BATCH: Adding {Count} participations (optimiert)", 
                    participationList.Count);
                
                return await this.ExecuteAdvancedOperationAsync(async context =>
                {
                    // All rows are inserted by one SaveChangesAsync, and the same list instances
                    // are returned with their generated keys filled in.
                    await context.Participations.AddRangeAsync(participationList);
                    await context.SaveChangesAsync();
                    return participationList;
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in batch add participations");
                throw;
            }
        }

        /// <summary>
        /// Updates multiple participations in a single batch operation.
        /// </summary>
        public async Task UpdateParticipationsAsync(IEnumerable<Participation> participations)
        {
            try
            {
                var participationList = participations.ToList();
                if (!participationList.Any()) return;

                _logger.LogInformation("BATCH: Updating {Count} participations (optimiert)", 
                    participationList.Count);
                
                await ExecuteAdvancedOperationAsync(async context =>
                {
                    // UpdateRange attaches every item as Modified, and one SaveChangesAsync writes
                    // them all.
                    context.Participations.UpdateRange(participationList);
                    await context.SaveChangesAsync();
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in batch update participations");
                throw;
            }
        }

        public async Task DeleteParticipationsAsync(IEnumerable<int> participationIds)
        {
            try
            {
                // Materialised once so the id list used in the LINQ Contains below stays fixed.
                var idList = participationIds.ToList();
                if (!idList.Any()) return;

                _logger.LogInformation("BATCH: Deleting {Count} participations (optimiert)", 
                    idList.Count);
                
                await ExecuteAdvancedOperationAsync(async context =>
                {
                    // idList.Contains becomes an IN filter in SQL; ids that match no row simply
                    // drop out, so unknown ids are ignored rather than reported.
                    var participationsToDelete = await context.Participations
                        .Where(p => idList.Contains(p.Id))
                        .ToListAsync();

                    // If none of the ids exist, SaveChangesAsync is not called at all.
                    if (participationsToDelete.Any())
                    {
                        context.Participations.RemoveRange(participationsToDelete);
                        await context.SaveChangesAsync();
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in batch delete participations");
                throw;
            }
        }

        /// <summary>
        /// Deletes multiple school classes with their students in a single transaction.
        /// </summary>
        public async Task DeleteSchoolClassesWithStudentsAsync(IEnumerable<SchoolClass> schoolClasses)
        {
            try
            {
                // Only the Ids are used further on; the SchoolClass objects themselves are not
                // sent to the delete calls.
                var classList = schoolClasses.ToList();
                var classIds = classList.Select(c => c.Id).ToList();

                _logger.LogInformation("Deleting {Count} school classes with their students", 
                    classList.Count);
                
                // Inside one transaction the students of the listed classes are deleted first,
                // then the classes themselves, so no student is left pointing at a removed class
                // in between.
                await RunInTransactionAsync(async (service) =>
                {
                    // Students zuerst löschen
                    var students = await service.ExecuteAdvancedOperationAsync(async context =>
                        await context.Students.Where(s => classIds.Contains(s.SchoolClassId)).ToListAsync());
                    
                    _logger.LogInformation("Deleting {StudentCount} students from {ClassCount} classes", 
                        students.Count, classList.Count);
                    
                    if (students.Any())
                    {
                        // Goes through the batch student delete, which also raises the "Delete"
                        // notification for students.
                        await service.DeleteStudentsAsync(students.Select(s => s.Id).ToList());
                    }

                    // Dann Schulklassen löschen
                    await service.DeleteSchoolClassesAsync(classIds);
                });
                
                _logger.LogInformation("Successfully deleted {Count} classes with their students", 
                    classList.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting school classes with students");
                throw;
            }
        }

        /// <summary>
        /// Deletes multiple school classes with their students in a single transaction (ID-basiert).
        /// </summary>
        public async Task DeleteSchoolClassesWithStudentsByIdsAsync(IEnumerable<int> schoolClassIds)
        {
            try
            {
                var classIdList = schoolClassIds.ToList();
                
                _logger.LogInformation("Deleting {Count} school classes by IDs with their students", 
                    classIdList.Count);
                
                // Lade die Klassen-Objekte für die eigentliche Löschung
                var classes = await ExecuteAdvancedOperationAsync(async context =>
                {
                    // This load runs before the transaction opened by
                    // DeleteSchoolClassesWithStudentsAsync. Ids with no matching class are dropped
                    // here, so their students are not deleted either.
                    return await context.SchoolClasses
                        .Where(c => classIdList.Contains(c.Id))
                        .ToListAsync();
                });
                    
                // Verwende die Klassen-basierte Methode
                await DeleteSchoolClassesWithStudentsAsync(classes);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting school classes with students by IDs");
                throw;
            }
        }

        /// <summary>
        /// Deletes an offering with all its participations.
        /// </summary>
        public async Task DeleteOfferingWithParticipationsAsync(Offering offering)
        {
            try
            {
                _logger.LogInformation("Deleting offering {OfferingName} (ID: {OfferingId}) with all participations", 
                    offering.Name, offering.Id);
                
                // Participations are removed before the offering inside one transaction, so no
                // participation is left referring to a deleted offering.
                await RunInTransactionAsync(async (service) =>
                {
                    // Alle Teilnahmen für dieses Angebot laden
                    var participations = await service.GetParticipationsByOfferingIdAsync(offering.Id);
                    // Only ids are needed; the included Student objects loaded by
                    // GetParticipationsByOfferingIdAsync are not used further.
                    var participationIds = participations.Select(p => p.Id).ToList();
                    
                    _logger.LogInformation("Deleting {ParticipationCount} participations for offering {OfferingId}", 
                        participationIds.Count, offering.Id);
                    
                    // Teilnahmen löschen (falls vorhanden)
                    if (participationIds.Any())
                    {
                        await service.DeleteParticipationsAsync(participationIds);
                    }
                    
                    // Angebot löschen
                    await service.DeleteOfferingAsync(offering.Id);
                });
                
                _logger.LogInformation("Successfully deleted offering {OfferingName} with all participations", 
                    offering.Name);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting offering {OfferingName} with participations", 
                    offering.Name);
                throw;
            }
        }

        /// <summary>
        /// Deletes an offering with all its participations by ID.
        /// </summary>
        public async Task DeleteOfferingWithParticipationsByIdAsync(int offeringId)
        {
            try
            {
                _logger.LogInformation("Deleting offering by ID {OfferingId} with all participations", 
                    offeringId);
                
                // Looks the offering up through the repository; an unknown id logs a warning and
                // returns without error instead of throwing.
                var offering = await GetOfferingByIdAsync(offeringId);
                if (offering == null)
                {
                    _logger.LogWarning("Offering with ID {OfferingId} not found", offeringId);
                    return;
                }

                await DeleteOfferingWithParticipationsAsync(offering);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting offering with participations by ID {OfferingId}", 
                    offeringId);
                throw;
            }
        }

        /// <summary>
        /// Deletes a student with all their participations.
        /// </summary>
        public async Task DeleteStudentWithParticipationsAsync(Student student)
        {
            try
            {
                _logger.LogInformation("Deleting student {StudentName} (ID: {StudentId}) with all participations", 
                    student.FirstName + " " + student.LastName, student.Id);
                
                // Same shape as the offering variant: load the student's participations, delete
                // them by id, then delete the student, all within one RunInTransactionAsync call.
                await RunInTransactionAsync(async (service) =>
                {
                    // Alle Teilnahmen für diesen Studenten laden
                    var participations = await service.GetParticipationsByStudentIdAsync(student.Id);
                    var participationIds = participations.Select(p => p.Id).ToList();
                    
                    _logger.LogInformation("Deleting {ParticipationCount} participations for student {StudentId}", 
                        participationIds.Count, student.Id);
                    
                    // Teilnahmen löschen (falls vorhanden)
                    if (participationIds.Any())
                    {
                        await service.DeleteParticipationsAsync(participationIds);
                    }
                    
                    // Student löschen
                    await service.DeleteStudentAsync(student.Id);
                });
                
                _logger.LogInformation("Successfully deleted student {StudentName} with all participations", 
                    student.FirstName + " " + student.LastName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting student {StudentName} with participations", 
                    student.FirstName + " " + student.LastName);
                throw;
            }
        }

        /// <summary>
        /// Deletes a student with all their participations by ID.
        /// </summary>
        public async Task DeleteStudentWithParticipationsByIdAsync(int studentId)
        {
            try
            {
                _logger.LogInformation("Deleting student by ID {StudentId} with all participations", 
                    studentId);
                
                // An unknown id logs a warning and returns; nothing is deleted and no event is
                // raised.
                var student = await GetStudentByIdAsync(studentId);
                if (student == null)
                {
                    _logger.LogWarning("Student with ID {StudentId} not found", studentId);
                    return;
                }

                await DeleteStudentWithParticipationsAsync(student);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting student with participations by ID {StudentId}", 
                    studentId);
                throw;
            }
        }

        /// <summary>
        /// Führt einen Schuljahreswechsel durch mit atomarem Löschen der Zuteilungen
        /// </summary>
        /// <param name="performClassChange">True wenn auch Klassenwechsel durchgeführt werden soll</param>
        public async Task PerformSchoolYearChangeAsync(bool performClassChange)
        {
            try
            {
                _logger.LogInformation("Starting school year change. Class change: {PerformClassChange}", performClassChange);

                // Atomar alle Teilnahmen löschen und alles in einer Transaktion verarbeiten
                await RunInTransactionAsync(async (service) =>
                {
                    // Step one of the school-year change: every participation row is loaded and
                    // removed with one SaveChanges, inside the same transaction as the optional
                    // class change that follows.
                    await service.ExecuteAdvancedOperationAsync(async context =>
                    {
                        context.Participations.RemoveRange(await context.Participations.ToListAsync());
                        await context.SaveChangesAsync();
                    });
                    
                    // With performClassChange false, only the participations are removed; classes
                    // and students stay as they are.
                    if (performClassChange)
                    {
                        await PerformClassChangeInternalAsync();
                    }
                });

                _logger.LogInformation("School year change completed successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during school year change");
                throw;
            }
        }

        /// <summary>
        /// Führt den Klassenwechsel durch
        /// </summary>
        public async Task PerformClassChangeAsync()
        {
            try
            {
                _logger.LogInformation("Starting class change");

                await RunInTransactionAsync(async (service) =>
                {
                    // IMPORTANT: Clear change tracker before class change to avoid tracking conflicts
                    // with entities that might be tracked from a previous SaveChanges operation
                    _logger.LogInformation("Clearing change tracker before class change to avoid tracking conflicts");
                    // Clears the whole change tracker of the shared context under the gate before
                    // classes are reloaded and renamed.
                    await ExecuteAdvancedOperationAsync(async context =>
                    {
                        context.ChangeTracker.Clear();
                    });

                    await PerformClassChangeInternalAsync();
                });

                _logger.LogInformation("Class change completed successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during class change");
                throw;
            }
        }

        /// <summary>
        /// Interne Methode für den Klassenwechsel
        /// </summary>
        private async Task PerformClassChangeInternalAsync()
        {
            // Promotes every class by one level: it finds the highest numeric level, deletes the
            // classes at that level, then raises the leading number of every lower numbered class
            // by one. Classes whose names start with no digits are left untouched.
            _logger.LogInformation("PerformClassChange started");
            
            // Reads the classes through the repository's GetAllAsync, so the result reflects
            // whatever that call returns at this point.
            var allClasses = (await GetAllSchoolClassesAsync()).ToList();
            _logger.LogInformation("PerformClassChange: Found {Count} classes", allClasses.Count);

                if (!allClasses.Any())
                {
                    _logger.LogWarning("No classes found for class change");
                    return;
                }

                // Names that start with no number (int.MaxValue) are ignored; DefaultIfEmpty(0)
                // keeps Max from throwing when none have a number. Example: classes "5a", "6a",
                // "6b" and "Vorkurs" give maxLevel 6.
                var maxLevel = allClasses
                    .Select(sc => ExtractClassNumber(sc.Name))
                    .Where(n => n != int.MaxValue)
                    .DefaultIfEmpty(0)
                    .Max();

                _logger.LogInformation("Highest class level found: {MaxLevel}", maxLevel);

                // With the example above this selects "6a" and "6b". When no class has a numeric
                // prefix, maxLevel is 0 and only names starting with a digit string parsing to 0
                // would be selected.
                var highestClasses = allClasses.Where(sc => ExtractClassNumber(sc.Name) == maxLevel).ToList();

                if (highestClasses.Any())
                {
                    // The top classes go before any renaming, so promoting "5a" to "6a" cannot
                    // clash with a still existing "6a".
                    await DeleteSchoolClassesWithStudentsInternalAsync(highestClasses);
                }

                // Everything not selected as a top class, including those without numbers, which
                // the loop below skips.
                var remainingClasses = allClasses.Except(highestClasses).ToList();

                foreach (var schoolClass in remainingClasses)
                {
                    var currentNumber = ExtractClassNumber(schoolClass.Name);
                    // Only numbered classes below the top level are renamed. After the deletion
                    // above none at maxLevel should remain, but the check keeps a class from being
                    // raised past it.
                    if (currentNumber != int.MaxValue && currentNumber < maxLevel)
                    {
                        // The suffix is everything after the leading digits and the new name is
                        // the raised number plus that suffix. Example: "07a" gives currentNumber 7
                        // and suffix "a", so it becomes "8a", which drops the leading zero.
                        var suffix = new string(schoolClass.Name.SkipWhile(ch => char.IsDigit(ch)).ToArray());
                        schoolClass.Name = (currentNumber + 1).ToString() + suffix;
                        // Each class is saved individually through the repository as soon as it is
                        // renamed.
                        await UpdateSchoolClassAsync(schoolClass);
                    }
                }

                _logger.LogInformation("PerformClassChange completed successfully");
        }

        /// <summary>
        /// Löscht SchoolClasses (interne Methode); die Anzahl der betroffenen Students wird protokolliert
        /// </summary>
        private async Task DeleteSchoolClassesWithStudentsInternalAsync(IEnumerable<SchoolClass> schoolClasses)
        {
            // Used by the class change: counts the students of the given classes for the log, then
            // deletes each class by id one at a time through DeleteSchoolClassAsync.
            var classList = schoolClasses.ToList();
            var classIds = classList.Select(c => c.Id).ToList();

            _logger.LogInformation("Deleting {Count} school classes with their students (internal)", 
                classList.Count);

            // Anzahl der betroffenen Students ermitteln
            var studentCount = await ExecuteAdvancedOperationAsync(async context =>
            {
                // The count is only written to the log; the deletion below works on class ids
                // alone.
                return await context.Students
                    .Where(s => classIds.Contains(s.SchoolClassId))
                    .CountAsync();
            });

            _logger.LogInformation("Deleting {StudentCount} students from {ClassCount} classes", 
                studentCount, classList.Count);

            // Schulklassen löschen
            foreach (var classId in classIds)
            {
                // Classes are deleted sequentially; if one delete throws, the remaining classes
                // are not processed and the exception propagates to the caller.
                await DeleteSchoolClassAsync(classId);
            }
            
            _logger.LogInformation("Successfully deleted {Count} classes with their students (internal)", 
                classList.Count);
        }

        /// <summary>
        /// Extrahiert die numerische Stufe aus einem Klassennamen
        /// </summary>
        private int ExtractClassNumber(string className)
        {
            // Returns int.MaxValue as a sentinel for "no level", which callers filter out. Null,
            // empty and whitespace-only names take this path.
            if (string.IsNullOrWhiteSpace(className))
            {
                return int.MaxValue;
            }

            // Takes only the leading run of digits. Examples: "10b" gives "10", "a10" gives "" and
            // "12-3" gives "12".
            var digits = new string(className.TakeWhile(char.IsDigit).ToArray());
            if (string.IsNullOrEmpty(digits))
            {
                return int.MaxValue;
            }

            // TryParse fails on a digit run too large for an int, such as "99999999999x", which
            // then also yields the int.MaxValue sentinel.
            if (int.TryParse(digits, out int number))
            {
                return number;
            }

            return int.MaxValue;
        }

        /// <summary>
        /// Convenience overload: runs the query with no parameters.
        /// </summary>
        public async Task<QueryResult> ExecuteQueryAsync(string sqlQuery)
        {
            return await ExecuteQueryAsync(sqlQuery, Array.Empty<object>());
        }

        /// <summary>
        /// Führt eine parametrisierte SQL-Query aus und gibt das Ergebnis als QueryResult zurück
        /// </summary>
        public async Task<QueryResult> ExecuteQueryAsync(string sqlQuery, params object[] parameters)
        {
            // The result object records the query text and start time; on success it also receives
            // the loaded rows and the elapsed time.
            var result = new QueryResult
            {
                SqlQuery = sqlQuery,
                ExecutedAt = DateTime.Now
            };

            // Timing starts before the gate is awaited, so ExecutionTimeMs includes any wait for
            // other flows using the DbContext.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                _logger.LogInformation("Executing raw SQL query: {SqlQuery}", sqlQuery);
                _logger.LogDebug("Query parameters: {@Parameters}", parameters);

                await ExecuteAdvancedOperationAsync(async context =>
                {
                    // Zugriff auf die zugrundeliegende DbConnection
                    var connection = context.Database.GetDbConnection();
                    // Opened through EF Core so the connection EF manages is the one the raw
                    // command uses; a connection opened explicitly this way stays open until
                    // closed again.
                    await context.Database.OpenConnectionAsync();
                    
                    using var command = connection.CreateCommand();
                    // Joins the transaction EF Core currently has open on this context, if any, so
                    // raw SQL inside RunInTransactionAsync takes part in that transaction; with
                    // none open, Transaction stays null.
                    command.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
                    command.CommandText = sqlQuery;
                    // Fixed 30-second timeout for queries, unlike ExecuteCommandAsync, which
                    // raises it for very long statements.
                    command.CommandTimeout = 30; // 30 Sekunden Timeout
                    
                    // Named-Parameter (@p0, @p1, ...) auf die DB-Parameter abbilden
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        var dbParam = command.CreateParameter();
                        // Parameters are positional: the first array element binds to @p0, the
                        // second to @p1, and so on, so the SQL text must use exactly these names.
                        dbParam.ParameterName = $"@p{i}";
                        // A null argument is sent as DBNull.Value, which the provider maps to SQL
                        // NULL.
                        dbParam.Value = parameters[i] ?? DBNull.Value;
                        command.Parameters.Add(dbParam);
                    }
                    
                    using var reader = await command.ExecuteReaderAsync();
                    // result.Data is filled from the open reader while still inside the gate,
                    // before the reader and command are disposed.
                    result.Data.Load(reader);
                });

                stopwatch.Stop();
                result.ExecutionTimeMs = stopwatch.ElapsedMilliseconds;

                _logger.LogInformation("SQL query executed successfully. Rows: {RowCount}, Execution time: {ExecutionTime}ms", 
                    result.RowCount, result.ExecutionTimeMs);
            }
            catch (Exception ex)
            {
                // On failure the elapsed time and the exception message are stored on the result
                // before the exception is rethrown.
                stopwatch.Stop();
                result.ExecutionTimeMs = stopwatch.ElapsedMilliseconds;
                result.ErrorMessage = ex.Message;
                
                _logger.LogError(ex, "Error executing SQL query: {SqlQuery}", sqlQuery);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Führt einen SQL-Command aus (für CREATE, INSERT, UPDATE, DELETE ohne Rückgabe von Daten)
        /// </summary>
        public async Task<int> ExecuteCommandAsync(string sqlCommand)
        {
            // Convenience overload: runs the command with no parameters.
            return await ExecuteCommandAsync(sqlCommand, Array.Empty<object>());
        }

        /// <summary>
        /// Führt einen parametrisierten SQL-Command aus (für CREATE, INSERT, UPDATE, DELETE ohne Rückgabe von Daten)
        /// </summary>
        public async Task<int> ExecuteCommandAsync(string sqlCommand, params object[] parameters)
        {
            try
            {
                // Sehr lange Import-INSERTs nicht im vollen Wortlaut ins Log schreiben
                // (kann die Logdatei sprengen) – nur ein gekürzter Ausschnitt wird protokolliert.
                var logCommand = sqlCommand.Length <= 200
                    ? sqlCommand
                    : sqlCommand.Substring(0, 200) + $"… ({sqlCommand.Length} Zeichen)";
                // Example: a 5000-character INSERT is logged as its first 200 characters followed
                // by "… (5000 Zeichen)"; commands up to 200 characters are logged in full.
                _logger.LogInformation("Executing raw SQL command: {SqlCommand}", logCommand);
                _logger.LogDebug("Command parameters: {@Parameters}", parameters);

                var rowsAffected = await ExecuteAdvancedOperationAsync(async context =>
                {
                    // Zugriff auf die zugrundeliegende DbConnection
                    var connection = context.Database.GetDbConnection();
                    await context.Database.OpenConnectionAsync();
                    
                    using var command = connection.CreateCommand();
                    command.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
                    // Statements longer than 8000 characters get a 300-second timeout, all others
                    // 30 seconds; exactly 8000 characters still gets 30.
                    command.CommandText = sqlCommand;
                    // Lange Imports (viele Kinder/Zuteilungen) brauchen entsprechend Luft.
                    command.CommandTimeout = sqlCommand.Length > 8000 ? 300 : 30;

                    // Named-Parameter (@p0, @p1, ...) auf die DB-Parameter abbilden
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        // Same positional @p0, @p1 … binding as in ExecuteQueryAsync, with null
                        // arguments sent as DBNull.Value.
                        var dbParam = command.CreateParameter();
                        dbParam.ParameterName = $"@p{i}";
                        dbParam.Value = parameters[i] ?? DBNull.Value;
                        command.Parameters.Add(dbParam);
                    }

                    // Returns the provider's affected-row count for the statement.
                    return await command.ExecuteNonQueryAsync();
                });

                _logger.LogInformation("SQL command executed successfully. Rows affected: {RowsAffected}", rowsAffected);
                return rowsAffected;
            }
            catch (Exception ex)
            {
                // Same truncation as on the success path, so a failing long import command is also
                // logged in shortened form.
                var logCommand = sqlCommand.Length <= 200
                    ? sqlCommand
                    : sqlCommand.Substring(0, 200) + $"… ({sqlCommand.Length} Zeichen)";
                _logger.LogError(ex, "Error executing SQL command: {SqlCommand}", logCommand);
                throw;
            }
        }

        /// <summary>
        /// Führt einen SQL-Command innerhalb einer Transaktion aus
        /// </summary>
        public async Task<int> ExecuteCommandInTransactionAsync(string sqlCommand)
        {
            return await ExecuteCommandInTransactionAsync(sqlCommand, Array.Empty<object>());
        }

        /// <summary>
        /// Führt einen parametrisierten SQL-Command innerhalb einer Transaktion aus
        /// </summary>
        public async Task<int> ExecuteCommandInTransactionAsync(string sqlCommand, params object[] parameters)
        {
            try
            {
                // Logged in full here, unlike the truncated text ExecuteCommandAsync writes for
                // the same command.
                _logger.LogInformation("Executing raw SQL command in transaction: {SqlCommand}", sqlCommand);

                int rowsAffected = 0;
                // The count is captured through the closure because RunInTransactionAsync takes a
                // delegate without a result.
                await RunInTransactionAsync(async (service) =>
                {
                    rowsAffected = await service.ExecuteCommandAsync(sqlCommand, parameters);
                });

                _logger.LogInformation("SQL command in transaction executed successfully. Rows affected: {RowsAffected}", rowsAffected);
                return rowsAffected;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error executing SQL command in transaction: {SqlCommand}", sqlCommand);
                throw;
            }
        }

        /// <summary>
        /// Führt mehrere SQL-Commands in einer Transaktion aus
        /// </summary>
        public async Task<int[]> ExecuteMultipleCommandsInTransactionAsync(params string[] sqlCommands)
        {
            try
            {
                _logger.LogInformation("Executing {Count} SQL commands in transaction", sqlCommands.Length);

                var results = new int[sqlCommands.Length];
                await RunInTransactionAsync(async (service) =>
                {
                    // Commands run in array order inside one transaction; when one throws, the
                    // rest are skipped and the exception leaves RunInTransactionAsync.
                    for (int i = 0; i < sqlCommands.Length; i++)
                    {
                        results[i] = await service.ExecuteCommandAsync(sqlCommands[i]);
                    }
                });

                // Logs the sum of the per-command counts; the returned array keeps each count at
                // the index of its command.
                _logger.LogInformation("Multiple SQL commands in transaction executed successfully. Total rows affected: {TotalRows}", 
                    results.Sum());
                return results;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error executing multiple SQL commands in transaction");
                throw;
            }
        }

        /// <summary>
        /// Führt VACUUM INTO aus um eine optimierte Backup-Datei zu erstellen
        /// </summary>
        public async Task ExecuteVacuumIntoAsync(string targetPath)
        {
            try
            {
                _logger.LogInformation("Executing SQLite VACUUM INTO: {TargetPath}", targetPath);

                await ExecuteAdvancedOperationAsync(async context =>
                {
                    // Opens the connection only when it is not already open, so a connection
                    // opened earlier by EF Core is reused.
                    if (context.Database.GetDbConnection().State != System.Data.ConnectionState.Open)
                        await context.Database.OpenConnectionAsync();
                    
                    using var command = context.Database.GetDbConnection().CreateCommand();
                    // Single quotes in the path are doubled to form a valid SQL string literal.
                    // Example: C:\Backups\it's.db becomes 'C:\Backups\it''s.db'.
                    command.CommandText = $"VACUUM INTO '{targetPath.Replace("'", "''")}'";
                    await command.ExecuteNonQueryAsync();
                });

                _logger.LogInformation("SQLite VACUUM INTO completed successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error executing SQLite VACUUM INTO: {TargetPath}", targetPath);
                throw;
            }
        }

        /// <summary>
        /// Führt Write-Ahead Logging (WAL) Checkpoint aus
        /// </summary>
        public async Task ExecuteWalCheckpointAsync()
        {
            try
            {
                _logger.LogInformation("Executing SQLite WAL checkpoint");

                await ExecuteAdvancedOperationAsync(async context =>
                {
                    if (context.Database.GetDbConnection().State != System.Data.ConnectionState.Open)
                        await context.Database.OpenConnectionAsync();
                    
                    using var checkpointCmd = context.Database.GetDbConnection().CreateCommand();
                    // TRUNCATE mode copies the write-ahead log into the main database file and
                    // then truncates the log file.
                    checkpointCmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    await checkpointCmd.ExecuteNonQueryAsync();
                });

                _logger.LogInformation("SQLite WAL checkpoint completed successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error executing SQLite WAL checkpoint");
                throw;
            }
        }

        /// <summary>
        /// Holt alle Tabellennamen aus der Datenbank
        /// </summary>
        public async Task<List<string>> GetDatabaseTablesAsync()
        {
            try
            {
                _logger.LogDebug("Getting database table names");

                return await ExecuteAdvancedOperationAsync(async context =>
                {
                    var tables = new List<string>();
                    await context.Database.OpenConnectionAsync();
                    
                    using var command = context.Database.GetDbConnection().CreateCommand();
                    // Lists user tables only; names beginning with sqlite_, the engine's own
                    // tables, are excluded, and the result is sorted by name.
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name;";
                    using var reader = await command.ExecuteReaderAsync();
                    
                    while (await reader.ReadAsync())
                    {
                        var tableName = reader.GetString(0);
                        tables.Add(tableName);
                    }
                    
                    return tables;
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting database table names");
                throw;
            }
        }

        /// <summary>
        /// Erstellt eine SQLite-Backup mittels VACUUM INTO
        /// </summary>
        public async Task CreateSqliteBackupAsync(string targetPath)
        {
            // Prepares the target location, then writes the backup with VACUUM INTO. On failure
            // any file left at the target path is removed before the exception is rethrown.
            try
            {
                _logger.LogInformation("Creating SQLite backup: {TargetPath}", targetPath);

                // Stelle sicher, dass das Zielverzeichnis existiert
                var directory = System.IO.Path.GetDirectoryName(targetPath);
                // GetDirectoryName returns an empty string or null for a bare file name, and in
                // that case no directory is created.
                if (!string.IsNullOrEmpty(directory) && !System.IO.Directory.Exists(directory))
                {
                    System.IO.Directory.CreateDirectory(directory);
                }

                // Lösche alte Datei falls vorhanden
                if (System.IO.File.Exists(targetPath))
                {
                    // SQLite refuses to VACUUM INTO an existing non-empty file, so any earlier
                    // backup at the same path is deleted first.
                    System.IO.File.Delete(targetPath);
                }

                // VACUUM INTO mit optimiertem Backup-Prozess
                await ExecuteVacuumIntoAsync(targetPath);
                
                _logger.LogInformation("SQLite backup completed successfully: {TargetPath}", targetPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating SQLite backup: {TargetPath}", targetPath);
                
                // Lösche partiell erstellte Datei bei Fehlern
                try
                {
                    // Cleanup errors are swallowed on purpose, so the rethrow below reports the
                    // original backup failure rather than a secondary file error.
                    if (System.IO.File.Exists(targetPath))
                    {
                        System.IO.File.Delete(targetPath);
                    }
                }
                catch
                {
                }
                
                throw;
            }
        }

        /// <summary>
        /// Stellt eine SQLite-Datenbank von einem Backup-Pfad wieder her
        /// </summary>
        public async Task RestoreSqliteBackupAsync(string backupPath, string targetDbPath)
        {
            try
            {
                // Restores in place: checkpoints the WAL, lists the current tables, attaches the
                // backup file, then inside one transaction creates missing tables and replaces the
                // contents of every table with the backup's rows on the columns both sides share.
                _logger.LogInformation("Starting SQLite backup restore: {BackupPath} -> {TargetDbPath}", backupPath, targetDbPath);

                // SQLite-spezifische Wiederherstellung mit Backup-Database-Attach
                await ExecuteWalCheckpointAsync();
                
                _logger.LogDebug("WAL checkpoint completed");
                
                // This list is changed further down: tables created from the backup are appended
                // to it, so they are filled as well.
                var tables = await GetDatabaseTablesAsync();
                _logger.LogDebug("Found {TableCount} tables to restore", tables.Count);

                // The whole restore runs under the DbGate, so no other flow can use the shared
                // connection while foreign keys are off and backup_db is attached.
                await ExecuteAdvancedOperationAsync(async context =>
                {
                    var connection = context.Database.GetDbConnection();
                    if (connection.State != System.Data.ConnectionState.Open)
                        await context.Database.OpenConnectionAsync();

                    // Foreign Key Constraints während der Wiederherstellung deaktivieren
                    using (var fkCmd = connection.CreateCommand())
                    {
                        fkCmd.CommandText = "PRAGMA foreign_keys = OFF;";
                        await fkCmd.ExecuteNonQueryAsync();
                        _logger.LogDebug("Foreign key constraints disabled globally");
                    }

                    // Backup-Datenbank als Attach-Database verwenden
                    using (var attachCmd = connection.CreateCommand())
                    {
                        // SQLite does not allow ATTACH inside a transaction, so the backup file is
                        // attached first; single quotes in the path are doubled for the SQL
                        // literal.
                        attachCmd.CommandText = $"ATTACH DATABASE '{backupPath.Replace("'", "''")}' AS backup_db;";
                        await attachCmd.ExecuteNonQueryAsync();
                        _logger.LogDebug("Backup database attached as 'backup_db'");
                    }

                    // The finally block detaches the backup and re-enables foreign keys whether
                    // the restore commits or rolls back.
                    try
                    {
                        // Alle Tabellen aus der Hauptdatenbank leeren und aus der Backup-DB wieder befüllen.
                        //
                        // Tabellen, die in der aktuellen Datenbank fehlen, aber im Backup vorhanden sind, werden
                        // mit ihrem Original-Schema aus der Backup-DB neu angelegt, statt den ganzen Restore abzubrechen.
                        using var transaction = await connection.BeginTransactionAsync();
                        // Every DELETE and INSERT below runs in this single transaction, so a
                        // failure on any table rolls back all tables and leaves the database as it
                        // was before the restore.
                        try
                        {
                            // Originalschema fehlender Tabellen aus der Backup-DB (sqlite_master)
                            using (var tableCmd = connection.CreateCommand())
                            {
                                tableCmd.Transaction = transaction;
                                // Reads name and CREATE statement of every user table in the
                                // backup; entries with a NULL sql column are skipped.
                                tableCmd.CommandText = "SELECT name, sql FROM backup_db.sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' AND sql IS NOT NULL;";
                                using var reader = await tableCmd.ExecuteReaderAsync();
                                var missingTables = new List<(string Name, string Sql)>();
                                // Case-insensitive, so a table named "students" in the backup is
                                // treated as the current "Students" and is not recreated.
                                var tableSet = new HashSet<string>(tables, StringComparer.OrdinalIgnoreCase);
                                while (await reader.ReadAsync())
                                {
                                    var name = reader.GetString(0);
                                    var sql = reader.GetString(1);
                                    if (!tableSet.Contains(name))
                                    {
                                        missingTables.Add((name, sql));
                                    }
                                }
                                // The reader over the backup's sqlite_master is closed before any
                                // CREATE runs on the same connection.
                                await reader.CloseAsync();

                                foreach (var (name, sql) in missingTables)
                                {
                                    _logger.LogWarning("Tabelle {TableName} fehlt in der aktuellen Datenbank – wird aus dem Backup angelegt", name);
                                    using var createCmd = connection.CreateCommand();
                                    createCmd.Transaction = transaction;
                                    // Runs the backup's own CREATE TABLE text unchanged; the
                                    // statement stored in sqlite_master carries no schema prefix,
                                    // so the table is created in the main database.
                                    createCmd.CommandText = sql;
                                    await createCmd.ExecuteNonQueryAsync();
                                    // Appended so the loop below fills the newly created table
                                    // from the backup as well.
                                    tables.Add(name);
                                }
                            }

                            foreach (var table in tables)
                            {
                                _logger.LogDebug("Restoring table: {TableName}", table);
                                
                                try
                                {
                                    // Spalten beider Seiten ermitteln
                                    var tableColumns = await GetTableColumnsAsync(connection, table, transaction);
                                    // A table that does not exist in the backup returns no
                                    // columns, so the intersection is empty and that table is
                                    // skipped without being emptied.
                                    var backupColumns = await GetTableColumnsAsync(connection, table, transaction, "backup_db");
                                    
                                    // Nur kompatible Spalten verwenden (Schnittmenge)
                                    var compatibleColumns = tableColumns.Intersect(backupColumns).ToList();
                                    
                                    // A skipped table keeps its current rows, because the DELETE
                                    // below is never reached for it.
                                    if (!compatibleColumns.Any())
                                    {
                                        _logger.LogWarning("Table '{TableName}' has no compatible columns - skipping", table);
                                        continue;
                                    }
                                    
                                    // Intersect keeps the order of the current table's columns.
                                    // Example: current [Id, Name, Email] and backup [Id, Name,
                                    // Phone] give [Id, Name]; counts 3, 3 and 2 trigger this
                                    // warning, and Email is left to its default value on the
                                    // restored rows.
                                    if (compatibleColumns.Count != tableColumns.Count || compatibleColumns.Count != backupColumns.Count)
                                    {
                                        _logger.LogWarning("Schema difference in table '{TableName}': Current={CurrentCols}, Backup={BackupCols}, Compatible={CompatibleCols}", 
                                            table, tableColumns.Count, backupColumns.Count, compatibleColumns.Count);
                                    }
                                    
                                    // Brackets quote each column name, so names containing spaces
                                    // or reserved words still work in the generated SQL.
                                    var columnList = string.Join(", ", compatibleColumns.Select(c => $"[{c}]"));

                                    // Daten aus Hauptdatenbank leeren
                                    using var deleteCmd = connection.CreateCommand();
                                    deleteCmd.Transaction = transaction;
                                    // The current rows are removed before the insert, so the table
                                    // ends up holding only the backup's rows rather than a merge.
                                    deleteCmd.CommandText = $"DELETE FROM [{table}];";
                                    await deleteCmd.ExecuteNonQueryAsync();

                                    var sourceRef = "backup_db.[" + table + "]";
                                    // The default restore copies the shared columns row for row
                                    // from the attached backup table.
                                    var restoreCommand = $"INSERT INTO [{table}] ({columnList}) SELECT {columnList} FROM {sourceRef};";
                                    // When the repair helper produces a deduplicated insert for
                                    // this table and column set, it replaces the plain copy;
                                    // otherwise the plain INSERT … SELECT is used.
                                    if (RedundantParticipationRepair.TryBuildDeduplicatedInsert(
                                        compatibleColumns, table, sourceRef, out var dedupedRestore))
                                    {
                                        var redundantRows = await RedundantParticipationRepair.CountRedundantRowsAsync(
                                            connection, transaction, compatibleColumns, sourceRef);
                                        // Only logs the number of redundant rows; the deduplicated
                                        // statement is used whether or not the count is above
                                        // zero.
                                        if (redundantRows > 0)
                                        {
                                            _logger.LogWarning(
                                                "Backup enthält {Count} redundante Angebots-Zuweisung(en) (gleiches Kind, gleiches Angebot) – es wird jeweils eine Zeile übernommen",
                                                redundantRows);
                                        }

                                        restoreCommand = dedupedRestore;
                                    }

                                    using var insertCmd = connection.CreateCommand();
                                    insertCmd.Transaction = transaction;
                                    insertCmd.CommandText = restoreCommand;
                                    await insertCmd.ExecuteNonQueryAsync();
                                    
                                    _logger.LogDebug("Table '{TableName}' restored with {ColumnCount} compatible columns", table, compatibleColumns.Count);
                                }
                                catch (Exception ex)
                                {
                                    // The table name is logged and the exception rethrown, so the
                                    // outer catch rolls back every table, not just this one.
                                    _logger.LogError(ex, "Failed to restore table '{TableName}': {Message}", table, ex.Message);
                                    throw;
                                }
                            }
                            
                            // Commit the transaction after all deletes and restores are complete
                            await transaction.CommitAsync();
                            _logger.LogDebug("SQLite restore transaction committed successfully");
                        }
                        catch (Exception)
                        {
                            // Undoes every CREATE, DELETE and INSERT of this restore before the
                            // exception is passed on.
                            await transaction.RollbackAsync();
                            _logger.LogError("SQLite restore transaction rolled back due to error");
                            throw;
                        }
                    }
                    finally
                    {
                        // Backup-Database detachen
                        try
                        {
                            // Detach errors are only logged, so they cannot hide the original
                            // restore result or exception.
                            using var detachCmd = connection.CreateCommand();
                            detachCmd.CommandText = "DETACH DATABASE backup_db;";
                            await detachCmd.ExecuteNonQueryAsync();
                            _logger.LogDebug("Backup database detached");
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Error detaching backup database");
                        }

                        // Foreign Key Constraints wieder aktivieren
                        try
                        {
                            // Re-enables constraint checking on this connection; a failure here is
                            // logged as a warning and does not fail the restore.
                            using var fkCmd = connection.CreateCommand();
                            fkCmd.CommandText = "PRAGMA foreign_keys = ON;";
                            await fkCmd.ExecuteNonQueryAsync();
                            _logger.LogDebug("Foreign key constraints re-enabled");
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Error re-enabling foreign key constraints");
                        }
                    }
                });

                _logger.LogInformation("SQLite backup restore completed successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error restoring SQLite backup: {BackupPath}", backupPath);
                throw;
            }
        }

        /// <summary>
        /// Holt alle Spaltennamen einer Tabelle. Optional mit Prefix für Attach-Database
        /// </summary>
        private async Task<List<string>> GetTableColumnsAsync(System.Data.Common.DbConnection connection, string tableName, System.Data.Common.DbTransaction transaction = null, string databasePrefix = null)
        {
            var columns = new List<string>();
            var prefix = string.IsNullOrEmpty(databasePrefix) ? "" : databasePrefix + ".";
            
            using var command = connection.CreateCommand();
            if (transaction != null)
            {
                command.Transaction = transaction;
            }
            command.CommandText = $"PRAGMA {prefix}table_info([{tableName}]);";
            using var reader = await command.ExecuteReaderAsync();
            
            while (await reader.ReadAsync())
            {
                // table_info returns one row per column with cid at index 0 and name at index 1.
                var columnName = reader.GetString(1); // name ist an Position 1
                columns.Add(columnName);
            }
            
            return columns;
        }

        #endregion

        #region Collections & Sync

        /// <summary>
        /// These properties return the unit of work's collections directly, so UI bindings and the
        /// unit of work share the same collection instances.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Teacher> TeachersCollection => _unitOfWork.TeachersCollection;
        public System.Collections.ObjectModel.ObservableCollection<SchoolClass> SchoolClassesCollection => _unitOfWork.SchoolClassesCollection;
        public System.Collections.ObjectModel.ObservableCollection<Student> StudentsCollection => _unitOfWork.StudentsCollection;
        public System.Collections.ObjectModel.ObservableCollection<Offering> OfferingsCollection => _unitOfWork.OfferingsCollection;
        public System.Collections.ObjectModel.ObservableCollection<AdHocOffering> AdHocOfferingsCollection => _unitOfWork.AdHocOfferingsCollection;

        /// <summary>
        /// Delegates loading to the unit of work; any change notifications it raises reach
        /// subscribers through the forwarding handlers below.
        /// </summary>
        public async Task LoadDataAsync()
        {
            try
            {
                _logger.LogInformation("Loading data via DataService");
                await _unitOfWork.LoadDataAsync();
                _logger.LogDebug("Data loaded successfully via DataService");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading data via DataService");
                throw;
            }
        }

        public async Task LoadFreshDataAsync()
        {
            try
            {
                _logger.LogInformation("Loading fresh data via DataService");
                await _unitOfWork.LoadFreshDataAsync();
                _logger.LogDebug("Fresh data loaded successfully via DataService");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading fresh data via DataService");
                throw;
            }
        }

        /// <summary>
        /// Restricted to BaseEntity types; loads a single entity type through the unit of work,
        /// with the type name used in the log entries.
        /// </summary>
        public async Task LoadEntityTypeAsync<T>() where T : BaseEntity
        {
            try
            {
                _logger.LogInformation("Loading entity type {EntityType} via DataService", typeof(T).Name);
                await _unitOfWork.LoadEntityTypeAsync<T>();
                _logger.LogDebug("Entity type {EntityType} loaded successfully via DataService", typeof(T).Name);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading entity type {EntityType} via DataService", typeof(T).Name);
                throw;
            }
        }

        /// <summary>
        /// Saves through the unit of work and returns the count it reports, with debug logging
        /// around the call.
        /// </summary>
        private async Task<int> SaveChangesInternalAsync()
        {
            try
            {
                _logger.LogDebug("Saving changes internally via DataService");
                var count = await _unitOfWork.SaveChangesAsync();
                _logger.LogDebug("Saved {Count} changes internally via DataService", count);
                return count;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving changes internally via DataService");
                throw;
            }
        }

        /// <summary>
        /// The unit of work supplies the transaction and passes a context, which is ignored; the
        /// action receives this service instead, so nested calls go through the normal service
        /// methods and their gate handling.
        /// </summary>
        private async Task RunInTransactionAsync(Func<IDataService, Task> action)
        {
            try
            {
                _logger.LogInformation("Running internal async transaction via DataService");
                // Wir übergeben einfach 'this' (DataService), da DataService ja selbst die 
                // IDataService Interface-Methoden implementiert.
                await _unitOfWork.RunInTransactionAsync(async (context) =>
                {
                    // Passing this lets nested calls such as ExecuteAdvancedOperationAsync still
                    // use this instance's AsyncLocal depth counter for the gate.
                    await action(this);
                });
                _logger.LogDebug("Internal async transaction completed successfully via DataService");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in internal async transaction via DataService");
                throw;
            }
        }
        
        /// <summary>
        /// Synchronous counterpart of RunInTransactionAsync: the action receives this service
        /// inside the unit of work's synchronous transaction.
        /// </summary>
        private void RunInTransaction(Action<IDataService> action)
        {
            try
            {
                _logger.LogInformation("Running internal sync transaction via DataService");
                _unitOfWork.RunInTransaction((context) =>
                {
                    action(this);
                });
                _logger.LogDebug("Internal sync transaction completed successfully via DataService");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in internal sync transaction via DataService");
                throw;
            }
        }

        #endregion

        #region Batch Operations

        /// <summary>
        /// Adds multiple teachers in a single batch operation.
        /// </summary>
        public async Task<IEnumerable<Teacher>> AddTeachersAsync(IEnumerable<Teacher> teachers)
        {
            // Teacher, class and offering batch members pass the whole list to the repository's
            // range methods without an emptiness check or any change event of their own.
            try
            {
                var teacherList = teachers.ToList();
                _logger.LogInformation("BATCH: Adding {Count} teachers (optimiert)", teacherList.Count);
                return await _unitOfWork.Teachers.AddRangeAsync(teacherList);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in batch add teachers");
                throw;
            }
        }

        /// <summary>
        /// Updates multiple teachers in a single batch operation.
        /// </summary>
        public async Task UpdateTeachersAsync(IEnumerable<Teacher> teachers)
        {
            try
            {
                var teacherList = teachers.ToList();
                _logger.LogInformation("BATCH: Updating {Count} teachers (optimiert)", teacherList.Count);
                await _unitOfWork.Teachers.UpdateRangeAsync(teacherList);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in batch update teachers");
                throw;
            }
        }

        /// <summary>
        /// Deletes multiple teachers in a single batch operation.
        /// </summary>
        public async Task DeleteTeachersAsync(IEnumerable<int> teacherIds)
        {
            try
            {
                var idList = teacherIds.ToList();
                _logger.LogInformation("BATCH: Deleting {Count} teachers (optimiert)", idList.Count);
                await _unitOfWork.Teachers.DeleteRangeAsync(idList);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in batch delete teachers");
                throw;
            }
        }

        /// <summary>
        /// Adds multiple students in a single batch operation.
        /// </summary>
        public async Task<IEnumerable<Student>> AddStudentsAsync(IEnumerable<Student> students)
        {
            try
            {
                var studentList = students.ToList();
                _logger.LogInformation("BATCH: Adding {Count} students (optimiert)", studentList.Count);
                // Unlike the teacher and class batches, student batches raise the matching student
                // notification after the repository call succeeds.
                var result = await _unitOfWork.Students.AddRangeAsync(studentList);
                RaiseStudentsChanged("Add");
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in batch add students");
                throw;
            }
        }

        /// <summary>
        /// Updates multiple students in a single batch operation.
        /// </summary>
        public async Task UpdateStudentsAsync(IEnumerable<Student> students)
        {
            try
            {
                var studentList = students.ToList();
                _logger.LogInformation("BATCH: Updating {Count} students (optimiert)", studentList.Count);
                await _unitOfWork.Students.UpdateRangeAsync(studentList);
                RaiseStudentsChanged("Update");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in batch update students");
                throw;
            }
        }

        /// <summary>
        /// Deletes multiple students in a single batch operation.
        /// </summary>
        public async Task DeleteStudentsAsync(IEnumerable<int> studentIds)
        {
            try
            {
                var idList = studentIds.ToList();
                _logger.LogInformation("BATCH: Deleting {Count} students (optimiert)", idList.Count);
                await _unitOfWork.Students.DeleteRangeAsync(idList);
                // Raised even when idList is empty, because there is no emptiness check before the
                // repository call.
                RaiseStudentsChanged("Delete");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in batch delete students");
                throw;
            }
        }

        /// <summary>
        /// Adds multiple school classes in a single batch operation.
        /// </summary>
        public async Task<IEnumerable<SchoolClass>> AddSchoolClassesAsync(IEnumerable<SchoolClass> schoolClasses)
        {
            try
            {
                var schoolClassList = schoolClasses.ToList();
                _logger.LogInformation("BATCH: Adding {Count} school classes (optimiert)", schoolClassList.Count);
                return await _unitOfWork.SchoolClasses.AddRangeAsync(schoolClassList);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in batch add school classes");
                throw;
            }
        }

        /// <summary>
        /// Updates multiple school classes in a single batch operation.
        /// </summary>
        public async Task UpdateSchoolClassesAsync(IEnumerable<SchoolClass> schoolClasses)
        {
            try
            {
                var schoolClassList = schoolClasses.ToList();
                _logger.LogInformation("BATCH: Updating {Count} school classes (optimiert)", schoolClassList.Count);
                await _unitOfWork.SchoolClasses.UpdateRangeAsync(schoolClassList);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in batch update school classes");
                throw;
            }
        }

        /// <summary>
        /// Deletes multiple school classes in a single batch operation.
        /// </summary>
        public async Task DeleteSchoolClassesAsync(IEnumerable<int> schoolClassIds)
        {
            try
            {
                var idList = schoolClassIds.ToList();
                _logger.LogInformation("BATCH: Deleting {Count} school classes (optimiert)", idList.Count);
                // Also the last step of DeleteSchoolClassesWithStudentsAsync, where it runs after
                // that class's students have been deleted.
                await _unitOfWork.SchoolClasses.DeleteRangeAsync(idList);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in batch delete school classes");
                throw;
            }
        }

        /// <summary>
        /// Adds multiple offerings in a single batch operation.
        /// </summary>
        public async Task<IEnumerable<Offering>> AddOfferingsAsync(IEnumerable<Offering> offerings)
        {
            try
            {
                var offeringList = offerings.ToList();
                _logger.LogInformation("BATCH: Adding {Count} offerings (optimiert)", offeringList.Count);
                return await _unitOfWork.Offerings.AddRangeAsync(offeringList);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in batch add offerings");
                throw;
            }
        }

        /// <summary>
        /// Updates multiple offerings in a single batch operation.
        /// </summary>
        public async Task UpdateOfferingsAsync(IEnumerable<Offering> offerings)
        {
            try
            {
                var offeringList = offerings.ToList();
                _logger.LogInformation("BATCH: Updating {Count} offerings (optimiert)", offeringList.Count);
                await _unitOfWork.Offerings.UpdateRangeAsync(offeringList);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in batch update offerings");
                throw;
            }
        }

        /// <summary>
        /// Deletes multiple offerings in a single batch operation.
        /// </summary>
        public async Task DeleteOfferingsAsync(IEnumerable<int> offeringIds)
        {
            try
            {
                var idList = offeringIds.ToList();
                _logger.LogInformation("BATCH: Deleting {Count} offerings (optimiert)", idList.Count);
                await _unitOfWork.Offerings.DeleteRangeAsync(idList);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in batch delete offerings");
                throw;
            }
        }

        #endregion

        #region Advanced Operations

        /// <summary>
        /// Executes an advanced operation with immediate error handling.
        /// </summary>
        public async Task<TResult> ExecuteAdvancedOperationAsync<TResult>(Func<ApplicationDbContext, Task<TResult>> operation)
        {
            // Runs a caller-supplied function on the shared DbContext under the DbGate. Nested
            // calls from within an operation do not block, because WithDbGateAsync skips waiting
            // when the current flow already holds the gate.
            try
            {
                _logger.LogDebug("Executing advanced operation (async with result)");
                var context = _unitOfWork.GetDbContext();
                // WithDbGateAsync takes a delegate without a result, so the value is written to
                // this local through the closure; the placeholder default is overwritten whenever
                // the operation completes.
                TResult result = default!;
                // Serialise via the SQL gate – the singleton DbContext is shared with concurrent operations.
                await WithDbGateAsync(async () => result = await operation(context));
                _logger.LogDebug("Advanced operation completed successfully");
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in advanced operation (async with result)");
                throw;
            }
        }

        /// <summary>
        /// Executes an advanced operation with immediate error handling.
        /// </summary>
        public async Task ExecuteAdvancedOperationAsync(Func<ApplicationDbContext, Task> operation)
        {
            try
            {
                _logger.LogDebug("Executing advanced operation (async without result)");
                // Same gating as the generic overload, for operations that return nothing.
                var context = _unitOfWork.GetDbContext();
                // Serialise via the SQL gate – the singleton DbContext is shared with concurrent operations.
                await WithDbGateAsync(() => operation(context));
                _logger.LogDebug("Advanced operation completed successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in advanced operation (async without result)");
                throw;
            }
        }

        /// <summary>
        /// Serialises <paramref name="action"/> via the SQL gate (reentrant – a nested call within the
        /// same logical async flow does not deadlock). Use it to serialise code that performs SQL
        /// through the singleton DbContext (e.g. saving data through already-tracked entities via
        /// <see cref="IUnitOfWork.SaveChangesAsync"/>) with concurrent activities.
        /// </summary>
        private async Task WithDbGateAsync(Func<Task> action)
        {
            // acquiredHere marks the outermost call in this flow, the only one that may release
            // the gate. Trace: outer call at depth 0 waits and sets depth 1; a nested call sees 1,
            // skips waiting and goes to 2; it unwinds to 1 without releasing; the outer call
            // returns to 0 and releases.
            bool acquiredHere = false;
            // Waiting again from inside a flow that already holds the gate would block on itself,
            // which is why only depth 0 waits.
            if (_dbGateDepth.Value == 0)
            {
                await _unitOfWork.DbGate.WaitAsync();
                acquiredHere = true;
            }
            // Incremented after the gate is obtained, so the action and everything it awaits see a
            // depth above 0.
            _dbGateDepth.Value++;
            try
            {
                await action();
            }
            finally
            {
                // Runs in finally, so the depth is restored and the gate released even when the
                // action throws; otherwise later callers would wait on the gate forever.
                _dbGateDepth.Value--;
                if (acquiredHere)
                {
                    _unitOfWork.DbGate.Release();
                }
            }
        }

        /// <summary>
        /// Executes an advanced synchronous operation with immediate error handling.
        /// </summary>
        public TResult ExecuteAdvancedOperation<TResult>(Func<ApplicationDbContext, TResult> operation)
        {
            // Synchronous variant: calls the operation on the shared context directly, without
            // WithDbGateAsync.
            try
            {
                _logger.LogDebug("Executing advanced operation (sync with result)");
                var context = _unitOfWork.GetDbContext();
                var result = operation(context);
                _logger.LogDebug("Advanced operation completed successfully");
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in advanced operation (sync with result)");
                throw;
            }
        }

        /// <summary>
        /// Executes an advanced synchronous operation with immediate error handling.
        /// </summary>
        public void ExecuteAdvancedOperation(Action<ApplicationDbContext> operation)
        {
            try
            {
                _logger.LogDebug("Executing advanced operation (sync without result)");
                var context = _unitOfWork.GetDbContext();
                operation(context);
                _logger.LogDebug("Advanced operation completed successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in advanced operation (sync without result)");
                throw;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Re-raises the unit of work's event with this service as sender; e.EntityType is
        /// dereferenced for the log, so the arguments must carry an entity type.
        /// </summary>
        private void OnEntityTypeChanged(object sender, EntityTypeChangedEventArgs e)
        {
            _logger.LogDebug("Entity type changed event received: {EntityType} - {Operation}", 
                e.EntityType.Name, e.Operation);
            EntityTypeChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Passes the unit of work's property-change arguments on unchanged, with this service as
        /// sender.
        /// </summary>
        private void OnUnitOfWorkPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _logger.LogDebug("Property changed event received: {PropertyName}", e.PropertyName);
            PropertyChanged?.Invoke(this, e);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Standard dispose pattern; SuppressFinalize is called even though this class declares no
        /// finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Cleanup runs only on the first explicit Dispose; exceptions during cleanup are
            // logged and swallowed, so Dispose itself does not throw.
            if (!_disposed && disposing)
            {
                try
                {
                    // Event-Handler entfernen
                    _unitOfWork.EntityTypeChanged -= OnEntityTypeChanged;
                    if (_unitOfWork is INotifyPropertyChanged npc)
                    {
                        npc.PropertyChanged -= OnUnitOfWorkPropertyChanged;
                    }
                    
                    // Disposes the injected unit of work after detaching the handlers, so it must
                    // not be used elsewhere after this service is disposed.
                    _unitOfWork?.Dispose();
                    _logger.LogDebug("DataService disposed successfully");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error disposing DataService");
                }
            }
            // Set outside the if, so even a call with disposing false marks the instance disposed
            // and blocks later cleanup.
            _disposed = true;
        }

        #endregion

        #region Bulk Delete Operations

        /// <summary>
        /// Löscht alle Schüler aus der Datenbank
        /// </summary>
        public async Task ClearAllStudentsAsync()
        {
            // Collects the ids of all students returned by GetAllStudentsAsync and removes them in
            // one batch, which also raises the student "Delete" notification; with no students
            // nothing is deleted.
            try
            {
                _logger.LogInformation("Clearing all students from database");

                var students = await GetAllStudentsAsync();
                var studentIds = students.Select(s => s.Id).ToList();

                _logger.LogInformation("Deleting {StudentCount} students", studentIds.Count);
                
                // Skips the repository call for an empty list, so no delete and no event occur
                // when there are no students.
                if (studentIds.Any())
                {
                    await DeleteStudentsAsync(studentIds);
                }

                _logger.LogInformation("Successfully cleared all students");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing all students");
                throw;
            }
        }

        /// <summary>
        /// Löscht alle Angebote aus der Datenbank
        /// </summary>
        public async Task ClearAllOfferingsAsync()
        {
            try
            {
                _logger.LogInformation("Clearing all offerings from database");

                // Same pattern for offerings: read every id, then delete them in one batch;
                // participations are not touched here, unlike
                // DeleteOfferingWithParticipationsAsync.
                var offerings = await GetAllOfferingsAsync();
                var offeringIds = offerings.Select(o => o.Id).ToList();

                _logger.LogInformation("Deleting {OfferingCount} offerings", offeringIds.Count);
                
                if (offeringIds.Any())
                {
                    await DeleteOfferingsAsync(offeringIds);
                }

                _logger.LogInformation("Successfully cleared all offerings");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing all offerings");
                throw;
            }
        }

        /// <summary>
        /// Löscht alle Lehrer aus der Datenbank
        /// </summary>
        public async Task ClearAllTeachersAsync()
        {
            try
            {
                _logger.LogInformation("Clearing all teachers from database");

                // Same pattern for teachers: read every id, then delete them in one batch, skipped
                // when the list is empty.
                var teachers = await GetAllTeachersAsync();
                var teacherIds = teachers.Select(t => t.Id).ToList();

                _logger.LogInformation("Deleting {TeacherCount} teachers", teacherIds.Count);
                
                if (teacherIds.Any())
                {
                    await DeleteTeachersAsync(teacherIds);
                }

                _logger.LogInformation("Successfully cleared all teachers");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing all teachers");
                throw;
            }
        }

        /// <summary>
        /// Löscht alle Schulklassen aus der Datenbank
        /// </summary>
        public async Task ClearAllSchoolClassesAsync()
        {
            try
            {
                _logger.LogInformation("Clearing all school classes from database");

                // Same pattern for classes; it calls the plain batch delete, so students are not
                // removed here as they are in DeleteSchoolClassesWithStudentsAsync.
                var schoolClasses = await GetAllSchoolClassesAsync();
                var schoolClassIds = schoolClasses.Select(sc => sc.Id).ToList();

                _logger.LogInformation("Deleting {SchoolClassCount} school classes", schoolClassIds.Count);
                
                if (schoolClassIds.Any())
                {
                    await DeleteSchoolClassesAsync(schoolClassIds);
                }

                _logger.LogInformation("Successfully cleared all school classes");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing all school classes");
                throw;
            }
        }

        #endregion
    }
}

/*
 * Loads, updates and deletes students through EF Core, together with their school class, their
 * participations and offerings, and their pickup authorizations. Reads and the final save in
 * UpdateAsync go through SqliteRetryHelper with maxRetries 4. UpdateAsync copies an incoming
 * student onto the tracked instance and reconciles its child collections by key. It then points
 * Participation.Offering at already tracked Offering instances before saving.
 * DeleteRelatedEntitiesAsync and DeleteAsync load the affected rows first, so the removals act on
 * tracked entities.
 */
using VALRELIO.Entities;
using GarlaDor.Repositories.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace  GarlaDor.Repositories;

public class StudentRepository : Repository<Student, ApplicationDbContext>
{
    public StudentRepository(ApplicationDbContext context, ILogger<StudentRepository> logger) : base(context, logger)
    {
    }

    /// <summary>
    /// Returns null when no student has this id, because the query ends in FirstOrDefaultAsync.
    /// </summary>
    public override async Task<Student> GetByIdAsync(int id)
    {
        try
        {
            return await Extensions.SqliteRetryHelper.ExecuteWithRetryAsync(
                () => _dbSet
                    .Include(s => s.SchoolClass)
                    .Include(s => s.Participations).ThenInclude(p => p.Offering)
                    .Include(s => s.PickupAuthorizations)
                    .FirstOrDefaultAsync(s => s.Id == id),
                _logger,
                maxRetries: 4);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error getting student with id {Id}", id);
            // A bare throw rethrows the original exception with its stack trace, after it has been
            // logged with the id.
            throw;
        }
    }

   /// <summary>
   /// Uses the same include graph as GetByIdAsync, so a student from either method has the same
   /// navigations filled.
   /// </summary>
   public override async Task<IEnumerable<Student>> GetAllAsync()
{
    try
    {
        return await Extensions.SqliteRetryHelper.ExecuteWithRetryAsync(
            () => _dbSet
                .Include(s => s.SchoolClass)
                .Include(s => s.Participations).ThenInclude(p => p.Offering)
                .Include(s => s.PickupAuthorizations)
                .ToListAsync(),
            _logger,
            maxRetries: 4);
    }
    catch (Exception e)
    {
        _logger.LogError(e, "Error getting all students");
        throw;
    }
}



  public override async Task<IEnumerable<Student>> GetAllFreshAsync()
{
  

    try
    {
        // Tracked queries return instances that are already tracked and keep their in-memory
        // values. Clearing detaches everything in this context, so GetAllAsync builds new
        // instances from the current database rows.
        _context.ChangeTracker.Clear();
        _logger.LogDebug("Change-Tracker geleert für Fresh-Load von Students");

        // Ohne AsNoTracking! Entities kommen frisch aus der DB, aber bleiben trackbar.
        return await GetAllAsync();
    }
    catch (Exception e)
    {
        _logger.LogError(e, "Error getting fresh student data");
        throw;
    }
}



    /// <summary>
    /// Throws InvalidOperationException when the id exists neither in the database nor in the
    /// change tracker. SaveChangesAsync runs only after AutoDetectChangesEnabled has been restored.
    /// </summary>
    public override async Task UpdateAsync(Student entity)
    {
        // AutoDetect aus währenddessen: Einzelne großzügige DetectChanges-Aufrufe
        // statt vieler kleiner Scans – ist bei großen Objekt-Graphen deutlich schneller.
        // Wichtig: SaveChangesAsync wird NIE während AutoDetect=false aufgerufen (Re-Entry in die Enumeration).
        var autoDetectWasEnabled = _context.ChangeTracker.AutoDetectChangesEnabled;
        _context.ChangeTracker.AutoDetectChangesEnabled = false;

        try
        {
            // Takes the key from OfferingId, or from Offering.Id when the key is 0, and drops
            // entries without either. Example: (3), (0 with Offering 5) and (0 without Offering)
            // give {3, 5}.
            var newParticipationOfferingIds = entity.Participations
                .Select(p => p.OfferingId != 0 ? p.OfferingId : p.Offering?.Id ?? 0)
                .Where(id => id != 0)
                .ToHashSet();

            // Fremdschlüssel der Kind-Entitäten auf der Tracking-Entität setzen und Navigationen
            // neu aus der identitätsaufgelösten Kollektion nachziehen (weiter unten).
            var student = await _context.Students
                .Include(s => s.Participations)
                .Include(s => s.PickupAuthorizations)
                .FirstOrDefaultAsync(s => s.Id == entity.Id);

            if (student != null)
            {
                student.FirstName = entity.FirstName;
                student.LastName = entity.LastName;
                student.AddInfo = entity.AddInfo;
                student.SchoolClassId = entity.SchoolClassId;
                student.NeedsSpecialEducation = entity.NeedsSpecialEducation;
                student.IsBusChild = entity.IsBusChild;
                student.BusInfo = entity.BusInfo;
                student.Email = entity.Email;
                student.OnlineRegistrationCode = entity.OnlineRegistrationCode;
                student.OnlineRegistrationUploadedAt = entity.OnlineRegistrationUploadedAt;

                // ToList snapshots the stale entries first; removing from the collection while
                // enumerating it would throw. Example: tracked offerings {3, 7} against new {3, 5}
                // removes the participation for 7.
                foreach (var tp in student.Participations.Where(tp => !newParticipationOfferingIds.Contains(tp.OfferingId)).ToList())
                {
                    student.Participations.Remove(tp);
                }

                // Continuing the example, this leaves {3}, so only offering 5 gets a new
                // Participation.
                var currentOfferingIds = student.Participations.Select(p => p.OfferingId).ToHashSet();

                foreach (var offeringId in newParticipationOfferingIds)
                {
                    if (!currentOfferingIds.Contains(offeringId))
                    {
                        // Only the foreign keys are set here. ReconcileParticipationOfferings
                        // attaches the tracked Offering later, when that offering is loaded in the
                        // context.
                        student.Participations.Add(new Participation
                        {
                            StudentId = entity.Id,
                            OfferingId = offeringId
                        });
                    }
                }

                SyncPickupAuthorizations(student, entity);
            }
            else
            {
                // Die Person ist in der Datenbank nicht vorhanden.
                var inserted = await _dbSet.FindAsync(entity.Id);
                // FindAsync checks the change tracker before querying, so it can return a student
                // that is tracked but not yet saved. Only scalar values are copied onto it here,
                // and its collections are left unchanged.
                if (inserted != null)
                {
                    _context.Entry(inserted).CurrentValues.SetValues(entity);
                    student = inserted;
                }
                else
                {
                    throw new InvalidOperationException(
                        $"Student with id {entity.Id} not found in database");
                }
            }

            // Offering-Navigationen auf den verfolgten Offering-Entitäten, nicht den Stubs referenzieren.
            ReconcileParticipationOfferings(student);
            // When entity is not the tracked instance, it is reconciled as well, so both objects
            // refer to the same Offering instances.
            if (student != entity)
            {
                ReconcileParticipationOfferings(entity); // Client-Rückgabeobjekt genauso nachziehen
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error updating student with id {Id}", entity.Id);
            throw;
        }
        finally
        {
            // Runs on success and on failure, so the context keeps its previous auto-detect
            // setting even when an exception escapes.
            _context.ChangeTracker.AutoDetectChangesEnabled = autoDetectWasEnabled;
        }

        try
        {
            // SaveChangesAsync detects the changes when auto-detect is on, so every edit made
            // above is picked up in one pass here.
            await Extensions.SqliteRetryHelper.ExecuteWithRetryAsync(
                () => _context.SaveChangesAsync(),
                _logger,
                maxRetries: 4);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error updating student with id {Id}", entity.Id);
            throw;
        }
    }

    /// <summary>
    /// Matches pickup authorizations by Id. Tracked entries whose Id is missing from the incoming
    /// list are removed, matching ones are overwritten field by field, and incoming entries with Id
    /// 0 or an unknown Id are added as new rows.
    /// </summary>
    private static void SyncPickupAuthorizations(Student trackedStudent, Student entity)
    {
        if (ReferenceEquals(trackedStudent.PickupAuthorizations, entity.PickupAuthorizations))
        {
            // selbe Collection – nichts zu synchronisieren
            return;
        }

        // A null incoming collection counts as empty, so every tracked pickup authorization is
        // removed.
        var newPickupAuthorizations = (entity.PickupAuthorizations ?? []).ToList();
        var newIds = newPickupAuthorizations.Where(p => p.Id != 0).Select(p => p.Id).ToHashSet();

        // Example: tracked Ids {10, 11} and incoming Ids {10, 0}. Entry 11 is removed, 10 is
        // updated, and the entry with Id 0 is added.
        foreach (var tp in trackedStudent.PickupAuthorizations.Where(p => !newIds.Contains(p.Id)).ToList())
        {
            trackedStudent.PickupAuthorizations.Remove(tp);
        }

        foreach (var newEntry in newPickupAuthorizations)
        {
            // Id 0 never matches, so each such incoming entry becomes its own new row, even when
            // it has the same values as another.
            var existing = newEntry.Id != 0
                ? trackedStudent.PickupAuthorizations.FirstOrDefault(p => p.Id == newEntry.Id)
                : null;

            if (existing != null)
            {
                existing.Name = newEntry.Name;
                existing.Relationship = newEntry.Relationship;
                existing.Phone = newEntry.Phone;
                existing.Note = newEntry.Note;
            }
            else
            {
                // A new object is added rather than the incoming one, so the incoming instance
                // never becomes tracked through this collection.
                trackedStudent.PickupAuthorizations.Add(new PickupAuthorization
                {
                    StudentId = trackedStudent.Id,
                    Name = newEntry.Name,
                    Relationship = newEntry.Relationship,
                    Phone = newEntry.Phone,
                    Note = newEntry.Note
                });
            }
        }
    }

    /// <summary>
    /// Builds an Id-to-instance map of every non-detached Offering in the context. It then points
    /// each participation's Offering at that instance when the two differ. Participations whose
    /// offering is not tracked keep their current navigation.
    /// </summary>
    private void ReconcileParticipationOfferings(Student student)
    {
        if (student?.Participations == null) return;

        var tracked = new Dictionary<int, Offering>();
        foreach (var entry in _context.ChangeTracker.Entries<Offering>())
        {
            if (entry.State != EntityState.Detached)
                tracked[entry.Entity.Id] = entry.Entity;
        }

        foreach (var p in student.Participations)
        {
            // Bei nicht nachgeladenen Navigationen: existierende FK (nicht 0) aus der DB übernehmen, da die Property dann Stub ist
            var id = p.OfferingId != 0 ? p.OfferingId : p.Offering?.Id ?? 0;
            if (id != 0 && tracked.TryGetValue(id, out var o) && !ReferenceEquals(p.Offering, o))
            {
                p.Offering = o;
            }
        }
    }

    /// <summary>
    /// Removes the student's participations, pickup authorizations and course records in one
    /// SaveChangesAsync, and leaves the student row in place. Each list is loaded by StudentId
    /// first, because RemoveRange needs tracked instances.
    /// </summary>
    public override async Task DeleteRelatedEntitiesAsync(int id)
    {
        try
        {
            // WHERE StudentID = ? - nie full-table-scan filtern
            var participations = await  _context.Participations.Where(p => p.StudentId == id).ToListAsync();
            _context.Participations.RemoveRange(participations);

            // WHERE StudentID = ? - nie full-table-scan filtern
            var pickupAuthorizations = await _context.PickupAuthorizations.Where(p => p.StudentId == id).ToListAsync();
            _context.PickupAuthorizations.RemoveRange(pickupAuthorizations);

            var courseRecords = await _context.CourseRecords.Where(r => r.StudentId == id).ToListAsync();
            _context.CourseRecords.RemoveRange(courseRecords);

            await _context.SaveChangesAsync();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error deleting related entities for student with id {Id}", id);
            throw;
        }
    }

    /// <summary>
    /// Does nothing when no student has this id. The children are included so the removal applies
    /// to tracked instances, following the model's configured delete behavior.
    /// </summary>
    public override async Task DeleteAsync(int id)
    {
        try
        {
            // Lokal noch getrackte Instanz lösen → sonst Tracking-Konflikt ("another instance")
            var trackedStub = _context.Students.Local.FirstOrDefault(s => s.Id == id);
            // A stub with the same key that is still tracked would make the query below conflict
            // with it when the student is materialized, so it is detached first.
            if (trackedStub != null)
            {
                _context.Entry(trackedStub).State = EntityState.Detached;
            }

            var entity = await _context.Students
                .Include(s => s.Participations)
                .Include(s => s.PickupAuthorizations)
                .FirstOrDefaultAsync(s => s.Id == id);

            if (entity != null)
            {
                _context.Students.Remove(entity);
                await _context.SaveChangesAsync();
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error deleting student with id {Id}", id);
            throw;
        }
    }
}

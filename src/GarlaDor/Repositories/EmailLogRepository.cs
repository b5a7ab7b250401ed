using VALRELIO.Entities;
using GarlaDor.Repositories.Context;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GarlaDor.Repositories
{
    /// <summary>
    /// Repository für die Protokolleinträge der im GTP-System versendeten E-Mails.
    /// Bietet Methoden zum Anlegen und Abfragen von Versandeinträgen mit Erfolgs-/Fehlerangabe.
    /// </summary>
    public class EmailLogRepository : IEmailLogRepository
    {
        private readonly ApplicationDbContext _context;

        /// <summary>
        /// Initialisiert eine neue Instanz des E-Mail-Protokoll-Repositorys.
        /// </summary>
        /// <param name="context">Datenbankkontext der Anwendung.</param>
        /// <exception cref="ArgumentNullException">Wird ausgelöst, wenn der Kontext null ist.</exception>
        public EmailLogRepository(ApplicationDbContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// Fügt dem Verlauf einen neuen E-Mail-Eintrag hinzu.
        /// </summary>
        /// <param name="emailLog">Hinzuzufügender E-Mail-Eintrag.</param>
        /// <returns>Der hinzugefügte E-Mail-Eintrag.</returns>
        /// <exception cref="ArgumentNullException">Wird ausgelöst, wenn emailLog null ist.</exception>
        public async Task<EmailLog> AddAsync(EmailLog emailLog)
        {
            if (emailLog == null)
                throw new ArgumentNullException(nameof(emailLog));

            await _context.EmailLogs.AddAsync(emailLog);
            await _context.SaveChangesAsync();

            return emailLog;
        }

        /// <summary>
        /// Liefert alle E-Mail-Einträge.
        /// </summary>
        /// <returns>E-Mail-Einträge, absteigend nach Versanddatum sortiert.</returns>
        public async Task<IEnumerable<EmailLog>> GetAllAsync()
        {
            return await _context.EmailLogs
                .Include(e => e.Student)
                .OrderByDescending(e => e.SentAt)
                .ToListAsync();
        }

        /// <summary>
        /// Liefert die E-Mail-Einträge eines Datumsbereichs.
        /// </summary>
        /// <param name="from">Anfangsdatum (einschließlich).</param>
        /// <param name="to">Enddatum (einschließlich).</param>
        /// <returns>E-Mail-Einträge im angegebenen Bereich, absteigend nach Versanddatum sortiert.</returns>
        public async Task<IEnumerable<EmailLog>> GetByDateRangeAsync(DateTime from, DateTime to)
        {
            return await _context.EmailLogs
                .Include(e => e.Student)
                .Where(e => e.SentAt >= from && e.SentAt <= to)
                .OrderByDescending(e => e.SentAt)
                .ToListAsync();
        }

        /// <summary>
        /// Liefert die E-Mail-Einträge eines Kindes.
        /// </summary>
        /// <param name="studentId">Id des Kindes.</param>
        /// <returns>E-Mail-Einträge des Kindes, absteigend nach Versanddatum sortiert.</returns>
        public async Task<IEnumerable<EmailLog>> GetByStudentIdAsync(int studentId)
        {
            return await _context.EmailLogs
                .Include(e => e.Student)
                .Where(e => e.StudentId == studentId)
                .OrderByDescending(e => e.SentAt)
                .ToListAsync();
        }

        /// <summary>
        /// Liefert die Anzahl der erfolgreich versendeten E-Mails.
        /// </summary>
        /// <returns>Anzahl der erfolgreich versendeten E-Mails.</returns>
        public async Task<int> GetSuccessCountAsync()
        {
            return await _context.EmailLogs.Where(e => e.Success).CountAsync();
        }

        /// <summary>
        /// Liefert die Anzahl der E-Mails, deren Versand fehlschlug.
        /// </summary>
        /// <returns>Anzahl der E-Mails, deren Versand fehlschlug.</returns>
        public async Task<int> GetErrorCountAsync()
        {
            return await _context.EmailLogs.Where(e => !e.Success).CountAsync();
        }

        /// <summary>
        /// Löscht E-Mail-Einträge, die älter als das angegebene Datum sind.
        /// </summary>
        /// <param name="date">Stichtag für das Löschen.</param>
        public async Task DeleteOlderThanAsync(DateTime date)
        {
            var logsToDelete = await _context.EmailLogs
                .Where(e => e.SentAt < date)
                .ToListAsync();

            _context.EmailLogs.RemoveRange(logsToDelete);
            await _context.SaveChangesAsync();
        }
    }
}

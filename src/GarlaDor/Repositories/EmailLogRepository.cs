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
    /// Repositorio para gestionar los registros de correos enviados en el sistema GTP.
    /// Proporciona métodos para crear y consultar registros de envío de correos con información de éxito/error.
    /// </summary>
    public class EmailLogRepository : IEmailLogRepository
    {
        private readonly ApplicationDbContext _context;

        /// <summary>
        /// Inicializa una nueva instancia del repositorio de registros de correos.
        /// </summary>
        /// <param name="context">Contexto de base de datos de la aplicación.</param>
        /// <exception cref="ArgumentNullException">Se lanza cuando el contexto es nulo.</exception>
        public EmailLogRepository(ApplicationDbContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// Agrega un nuevo registro de correo al historial.
        /// </summary>
        /// <param name="emailLog">Registro de correo a agregar.</param>
        /// <returns>Registro de correo agregado.</returns>
        /// <exception cref="ArgumentNullException">Se lanza cuando emailLog es nulo.</exception>
        public async Task<EmailLog> AddAsync(EmailLog emailLog)
        {
            if (emailLog == null)
                throw new ArgumentNullException(nameof(emailLog));

            await _context.EmailLogs.AddAsync(emailLog);
            await _context.SaveChangesAsync();

            return emailLog;
        }

        /// <summary>
        /// Obtiene todos los registros de correos.
        /// </summary>
        /// <returns>Colección de registros de correos ordenados por fecha de envío descendente.</returns>
        public async Task<IEnumerable<EmailLog>> GetAllAsync()
        {
            return await _context.EmailLogs
                .Include(e => e.Student)
                .OrderByDescending(e => e.SentAt)
                .ToListAsync();
        }

        /// <summary>
        /// Obtiene registros de correos dentro de un rango de fechas.
        /// </summary>
        /// <param name="from">Fecha de inicio (inclusive).</param>
        /// <param name="to">Fecha de fin (inclusive).</param>
        /// <returns>Colección de registros de correos en el rango especificado, ordenados por fecha de envío descendente.</returns>
        public async Task<IEnumerable<EmailLog>> GetByDateRangeAsync(DateTime from, DateTime to)
        {
            return await _context.EmailLogs
                .Include(e => e.Student)
                .Where(e => e.SentAt >= from && e.SentAt <= to)
                .OrderByDescending(e => e.SentAt)
                .ToListAsync();
        }

        /// <summary>
        /// Obtiene registros de correos para un estudiante específico.
        /// </summary>
        /// <param name="studentId">Identificador del estudiante.</param>
        /// <returns>Colección de registros de correos del estudiante ordenados por fecha de envío descendente.</returns>
        public async Task<IEnumerable<EmailLog>> GetByStudentIdAsync(int studentId)
        {
            return await _context.EmailLogs
                .Include(e => e.Student)
                .Where(e => e.StudentId == studentId)
                .OrderByDescending(e => e.SentAt)
                .ToListAsync();
        }

        /// <summary>
        /// Obtiene el número de correos enviados exitosamente.
        /// </summary>
        /// <returns>Cantidad de correos enviados exitosamente.</returns>
        public async Task<int> GetSuccessCountAsync()
        {
            return await _context.EmailLogs.Where(e => e.Success).CountAsync();
        }

        /// <summary>
        /// Obtiene el número de correos que fallaron al enviarse.
        /// </summary>
        /// <returns>Cantidad de correos que fallaron al enviarse.</returns>
        public async Task<int> GetErrorCountAsync()
        {
            return await _context.EmailLogs.Where(e => !e.Success).CountAsync();
        }

        /// <summary>
        /// Elimina registros de correos más antiguos que la fecha indicada.
        /// </summary>
        /// <param name="date">Fecha límite para eliminar registros.</param>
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

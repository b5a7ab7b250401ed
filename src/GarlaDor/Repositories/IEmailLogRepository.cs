/*
 * Defines storage and queries for sent-email logs. The queries return all logs, logs in a date
 * range or logs for one student, count successful and failed sends, and delete logs older than a
 * given date.
 */
using VALRELIO.Entities;

namespace GarlaDor.Repositories;

public interface IEmailLogRepository
{
    Task<EmailLog> AddAsync(EmailLog emailLog);
    Task<IEnumerable<EmailLog>> GetAllAsync();
    Task<IEnumerable<EmailLog>> GetByDateRangeAsync(DateTime from, DateTime to);
    Task<IEnumerable<EmailLog>> GetByStudentIdAsync(int studentId);
    Task<int> GetSuccessCountAsync();
    Task<int> GetErrorCountAsync();
    Task DeleteOlderThanAsync(DateTime date);
}

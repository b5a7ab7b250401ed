using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using VALRELIO.Entities;
using GarlaDor.Repositories;
using GarlaDor.Repositories.Context;

namespace VALRELIO.Services
{
    public interface IDataService : IDisposable
    {
        Task<Teacher> GetTeacherByIdAsync(int id);
        Task<IEnumerable<Teacher>> GetAllTeachersAsync();
        Task<IEnumerable<Teacher>> GetAllTeachersFreshAsync(); // ignores cached/full flags
        Task<Teacher> AddTeacherAsync(Teacher teacher);
        Task UpdateTeacherAsync(Teacher teacher);
        Task DeleteTeacherAsync(int id);
        Task<bool> TeacherExistsAsync(int id);
        Task DeleteTeacherRelatedEntitiesAsync(int id);
        void ClearTeacherCache();
        Task<IReadOnlyList<TeacherDocumentInfo>> GetTeacherDocumentsAsync(int teacherId);
        Task<byte[]> GetTeacherDocumentContentAsync(int documentId);
        Task<TeacherDocumentInfo> AddTeacherDocumentAsync(TeacherDocument document);
        Task UpdateTeacherDocumentTitleAsync(int documentId, string title);
        Task DeleteTeacherDocumentAsync(int documentId);

        Task<SchoolClass> GetSchoolClassByIdAsync(int id);
        Task<IEnumerable<SchoolClass>> GetAllSchoolClassesAsync();
        Task<IEnumerable<SchoolClass>> GetAllSchoolClassesFreshAsync(); // ignores cached/full flags
        Task<SchoolClass> AddSchoolClassAsync(SchoolClass schoolClass);
        Task UpdateSchoolClassAsync(SchoolClass schoolClass);
        Task DeleteSchoolClassAsync(int id);
        Task<bool> SchoolClassExistsAsync(int id);
        Task DeleteSchoolClassRelatedEntitiesAsync(int id);
        void ClearSchoolClassCache();

        Task<Student> GetStudentByIdAsync(int id);
        Task<IEnumerable<Student>> GetAllStudentsAsync();
        Task<IEnumerable<Student>> GetAllStudentsFreshAsync(); // ignores cached/full flags
        public Task<Student> AddStudentAsync(Student student);
        public Task UpdateStudentAsync(Student student);
        /// <summary>
        /// Persists the online registration fields of the given students.
        /// </summary>
        Task UpdateStudentOnlineRegistrationFieldsAsync(IEnumerable<Student> students);
        Task DeleteStudentAsync(int id);
        Task<bool> StudentExistsAsync(int id);
        Task DeleteStudentRelatedEntitiesAsync(int id);
        void ClearStudentCache();

        Task<Offering> GetOfferingByIdAsync(int id);
        Task<IEnumerable<Offering>> GetAllOfferingsAsync();
        Task<IEnumerable<Offering>> GetAllOfferingsFreshAsync(); // ignores cached/full flags
        Task<Offering> AddOfferingAsync(Offering offering);
        Task UpdateOfferingAsync(Offering offering);
        Task DeleteOfferingAsync(int id);
        Task<bool> OfferingExistsAsync(int id);
        Task DeleteOfferingRelatedEntitiesAsync(int id);
        void ClearOfferingCache();

        Task<AdHocOffering> GetAdHocOfferingByIdAsync(int id);
        Task<IEnumerable<AdHocOffering>> GetAllAdHocOfferingsAsync();
        Task<IEnumerable<AdHocOffering>> GetAllAdHocOfferingsFreshAsync(); // ignores cached/full flags
        Task<AdHocOffering> AddAdHocOfferingAsync(AdHocOffering adHocOffering);
        Task UpdateAdHocOfferingAsync(AdHocOffering adHocOffering);
        Task DeleteAdHocOfferingAsync(int id);
        Task<bool> AdHocOfferingExistsAsync(int id);

        Task<Participation> GetParticipationByIdAsync(int id);
        Task<IEnumerable<Participation>> GetAllParticipationsAsync();
        Task<IEnumerable<Participation>> GetAllParticipationsFreshAsync();
        Task<Participation> AddParticipationAsync(Participation participation);
        Task UpdateParticipationAsync(Participation participation);
        Task DeleteParticipationAsync(int id);
        Task<bool> ParticipationExistsAsync(int id);
        Task DeleteParticipationRelatedEntitiesAsync(int id);
        void ClearParticipationCache();
        Task ClearAllParticipationsAsync();
        Task<IEnumerable<Participation>> GetParticipationsByStudentIdAsync(int studentId);
        Task<IEnumerable<Participation>> GetParticipationsByOfferingIdAsync(int offeringId);

        // Batch methods for bulk data operations
        Task<IEnumerable<Participation>> AddParticipationsAsync(IEnumerable<Participation> participations);
        Task UpdateParticipationsAsync(IEnumerable<Participation> participations);
        Task DeleteParticipationsAsync(IEnumerable<int> participationIds);

        // Batch methods for SchoolClasses with cascading delete
        Task DeleteSchoolClassesWithStudentsAsync(IEnumerable<SchoolClass> schoolClasses);
        Task DeleteSchoolClassesWithStudentsByIdsAsync(IEnumerable<int> schoolClassIds);

        // Batch methods for Offerings with cascading delete
        Task DeleteOfferingWithParticipationsAsync(Offering offering);
        Task DeleteOfferingWithParticipationsByIdAsync(int offeringId);

        // Batch methods for Students with cascading delete
        Task DeleteStudentWithParticipationsAsync(Student student);
        Task DeleteStudentWithParticipationsByIdAsync(int studentId);
        
        // School year and class change operations
        Task PerformSchoolYearChangeAsync(bool performClassChange);
        Task PerformClassChangeAsync();

        #region Advanced Data Operations

        /// <summary>
        /// Executes a SQL query and returns the result in a strongly-typed way without changing the model
        /// </summary>
        /// <param name="sqlQuery">SQL query</param>
        /// <returns>Query result as a QueryResult object</returns>
        Task<QueryResult> ExecuteQueryAsync(string sqlQuery);

        /// <summary>
        /// Executes a SQL query with parameters and returns the result in a strongly-typed way
        /// </summary>
        /// <param name="sqlQuery">SQL query</param>
        /// <param name="parameters">Query parameters</param>
        /// <returns>Query result as a QueryResult object</returns>
        Task<QueryResult> ExecuteQueryAsync(string sqlQuery, params object[] parameters);

        /// <summary>
        /// Executes a raw SQL command not bound to entities
        /// </summary>
        /// <param name="sqlCommand">SQL command</param>
        /// <returns>Number of rows affected</returns>
        Task<int> ExecuteCommandAsync(string sqlCommand);

        /// <summary>
        /// Executes a parameterized SQL command not bound to entities
        /// </summary>
        /// <param name="sqlCommand">SQL command</param>
        /// <param name="parameters">Command parameters</param>
        /// <returns>Number of rows affected</returns>
        Task<int> ExecuteCommandAsync(string sqlCommand, params object[] parameters);

        /// <summary>
        /// Executes a raw SQL command not bound to entities within a transaction
        /// </summary>
        /// <param name="sqlCommand">SQL command</param>
        /// <returns>Number of rows affected</returns>
        Task<int> ExecuteCommandInTransactionAsync(string sqlCommand);

        /// <summary>
        /// Executes a parameterized SQL command not bound to entities within a transaction
        /// </summary>
        /// <param name="sqlCommand">SQL command</param>
        /// <param name="parameters">Command parameters</param>
        /// <returns>Number of rows affected</returns>
        Task<int> ExecuteCommandInTransactionAsync(string sqlCommand, params object[] parameters);

        /// <summary>
        /// Executes multiple SQL commands in a single transaction
        /// </summary>
        /// <param name="sqlCommands">SQL commands</param>
        /// <returns>An array of the number of rows affected by each command</returns>
        Task<int[]> ExecuteMultipleCommandsInTransactionAsync(params string[] sqlCommands);

        /// <summary>
        /// Creates a transactionally consistent snapshot of the database at the target path,
        /// including data not yet checkpointed into the main file. The target must not exist.
        /// </summary>
        Task ExecuteVacuumIntoAsync(string targetPath);

        /// <summary>
        /// Flushes the WAL into the main database file, truncating it. Used before a backup so
        /// a plain file copy captures a self-contained database.
        /// </summary>
        Task ExecuteWalCheckpointAsync();

        /// <summary>
        /// Gets a list of all table names in the database
        /// </summary>
        /// <returns>List of table names</returns>
        Task<List<string>?> GetDatabaseTablesAsync();

        /// <summary>
        /// Creates a backup of the SQLite database file
        /// </summary>
        /// <param name="targetPath">Target file path for the backup</param>
        /// <returns>Task</returns>
        Task CreateSqliteBackupAsync(string targetPath);

        /// <summary>
        /// Restores the SQLite database from a backup file
        /// </summary>
        /// <param name="backupPath">Path to the backup file</param>
        /// <param name="targetDbPath">Target database file path</param>
        /// <returns>Task</returns>
        Task RestoreSqliteBackupAsync(string backupPath, string targetDbPath);

        #endregion

        ObservableCollection<Teacher> TeachersCollection { get; }
        ObservableCollection<SchoolClass> SchoolClassesCollection { get; }
        ObservableCollection<Student> StudentsCollection { get; }
        ObservableCollection<Offering> OfferingsCollection { get; }
        ObservableCollection<AdHocOffering> AdHocOfferingsCollection { get; }

        Task LoadDataAsync();                               // called once on startup
        Task LoadFreshDataAsync();                          // refresh always from the DB
        Task LoadEntityTypeAsync<T>() where T : BaseEntity; // called when you enter a tab

        event EventHandler<EntityTypeChangedEventArgs> EntityTypeChanged;

        // Batch methods for better performance
        Task<IEnumerable<Teacher>> AddTeachersAsync(IEnumerable<Teacher> teachers);
        Task UpdateTeachersAsync(IEnumerable<Teacher> teachers);
        Task DeleteTeachersAsync(IEnumerable<int> teacherIds);

        Task<IEnumerable<Student>> AddStudentsAsync(IEnumerable<Student> students);
        Task UpdateStudentsAsync(IEnumerable<Student> students);
        Task DeleteStudentsAsync(IEnumerable<int> studentIds);

        Task<IEnumerable<SchoolClass>> AddSchoolClassesAsync(IEnumerable<SchoolClass> schoolClasses);
        Task UpdateSchoolClassesAsync(IEnumerable<SchoolClass> schoolClasses);
        Task DeleteSchoolClassesAsync(IEnumerable<int> schoolClassIds);

        Task<IEnumerable<Offering>> AddOfferingsAsync(IEnumerable<Offering> offerings);
        Task UpdateOfferingsAsync(IEnumerable<Offering> offerings);
        Task DeleteOfferingsAsync(IEnumerable<int> offeringIds);

        // Advanced operations using the API without modifying the repository
        Task<TResult> ExecuteAdvancedOperationAsync<TResult>(Func<ApplicationDbContext, Task<TResult>> operation);
        Task ExecuteAdvancedOperationAsync(Func<ApplicationDbContext, Task> operation);
        TResult ExecuteAdvancedOperation<TResult>(Func<ApplicationDbContext, TResult> operation);
        void ExecuteAdvancedOperation(Action<ApplicationDbContext> operation);

        // Clear all data methods for tab-specific operations
        Task ClearAllStudentsAsync();
        Task ClearAllOfferingsAsync();
        Task ClearAllTeachersAsync();
        Task ClearAllSchoolClassesAsync();
    }
}

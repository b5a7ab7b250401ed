/*
 * Groups the repositories for the main entity types with observable collections of the same
 * entities, a shared SemaphoreSlim exposed as DbGate and an event raised per changed entity type.
 * Load methods fill the data, with a fresh variant and a per-type variant. SaveChangesAsync
 * persists the changes, and the two RunInTransaction methods hand the ApplicationDbContext to a
 * callback. The unit of work is disposable, and GetDbContext gives direct access to the underlying
 * context.
 */
using System.Collections.ObjectModel;
using GarlaDor.Repositories.Context;
using VALRELIO.Entities;

namespace GarlaDor.Repositories;

public interface IUnitOfWork : IDisposable
{
    IRepository<Teacher> Teachers { get; }
    IRepository<SchoolClass> SchoolClasses { get; }
    IRepository<Student> Students { get; }
    IRepository<Offering> Offerings { get; }
    IRepository<AdHocOffering> AdHocOfferings { get; }
    OfferingTypeLabelsRepository OfferingTypeLabels { get; }

    ObservableCollection<Teacher> TeachersCollection { get; }
    ObservableCollection<Student> StudentsCollection { get; }
    ObservableCollection<SchoolClass> SchoolClassesCollection { get; }
    ObservableCollection<Offering> OfferingsCollection { get; }
    ObservableCollection<AdHocOffering> AdHocOfferingsCollection { get; }

    SemaphoreSlim DbGate { get; }
    event EventHandler<EntityTypeChangedEventArgs>? EntityTypeChanged;

    Task LoadDataAsync();
    Task LoadFreshDataAsync();
    Task LoadEntityTypeAsync<T>() where T : BaseEntity;
    Task<int> SaveChangesAsync();
    Task RunInTransactionAsync(Func<ApplicationDbContext, Task> action);
    void RunInTransaction(Action<ApplicationDbContext> action);
    ApplicationDbContext GetDbContext();
}

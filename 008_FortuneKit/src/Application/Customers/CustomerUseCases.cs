/*
 * The customer screen's and the command-line jobs' operations on the customer store. Every use
 * case takes an optional cancellation token, since callers use both forms. New customers and
 * sessions get a fresh id and the current time; names are trimmed, other texts stored as given.
 */
namespace FortuneKit.Application.Customers;

public sealed class InitializeCustomerStoreUseCase(ICustomerRepository repository)
{
    /// <summary>Creates the customer and reading-session tables when they are missing.</summary>
    public Task ExecuteAsync(CancellationToken cancellationToken = default) =>
        repository.EnsureSchemaAsync(cancellationToken);
}

public sealed class SearchCustomersUseCase(ICustomerRepository repository)
{
    public Task<IReadOnlyList<CustomerDto>> ExecuteAsync(CustomerSearchQuery query, CancellationToken cancellationToken = default) =>
        repository.SearchAsync(query, cancellationToken);
}

public sealed class CreateCustomerUseCase(ICustomerRepository repository)
{
    public async Task<CustomerDto> ExecuteAsync(CreateCustomerRequest request, CancellationToken cancellationToken = default)
    {
        var name = request.DisplayName?.Trim() ?? "";
        var customer = new CustomerDto(
            Guid.NewGuid().ToString("N"), name, request.Kana?.Trim() ?? "", request.BirthDate, request.BirthTime,
            request.Gender, request.Contact ?? "", request.Memo ?? "", null, DateTimeOffset.Now);
        await repository.InsertAsync(customer, cancellationToken);
        return customer;
    }
}

public sealed class UpdateCustomerUseCase(ICustomerRepository repository)
{
    /// <summary>Overwrites the stored fields; returns the updated customer, or null when the id is unknown.</summary>
    public async Task<CustomerDto?> ExecuteAsync(UpdateCustomerRequest request, CancellationToken cancellationToken = default)
    {
        var name = request.DisplayName?.Trim() ?? "";
        var normalized = request with { DisplayName = name, Kana = request.Kana?.Trim() ?? "", Contact = request.Contact ?? "", Memo = request.Memo ?? "" };
        return await repository.UpdateAsync(normalized, DateTimeOffset.Now, cancellationToken)
            ? await repository.GetAsync(request.CustomerId, cancellationToken)
            : null;
    }
}

public sealed class DeleteCustomerUseCase(ICustomerRepository repository)
{
    /// <summary>Deletes the customer and their whole reading history.</summary>
    public Task ExecuteAsync(string customerId, CancellationToken cancellationToken = default) =>
        repository.DeleteAsync(customerId, cancellationToken);
}

public sealed class CreateReadingSessionUseCase(ICustomerRepository repository)
{
    public async Task<ReadingSessionDto> ExecuteAsync(CreateReadingSessionRequest request, CancellationToken cancellationToken = default)
    {
        var session = new ReadingSessionDto(
            Guid.NewGuid().ToString("N"), request.CustomerId, request.RuleSetId ?? "", request.Theme ?? "",
            request.Question ?? "", request.ReadingText ?? "", request.Advice ?? "", request.OutputPath ?? "",
            request.Memo ?? "", DateTimeOffset.Now);
        await repository.InsertSessionAsync(session, cancellationToken);
        return session;
    }
}

public sealed class ListReadingSessionsUseCase(ICustomerRepository repository)
{
    /// <summary>At most <paramref name="limit"/> sessions of the customer, newest first.</summary>
    public Task<IReadOnlyList<ReadingSessionDto>> ExecuteAsync(string customerId, int limit, CancellationToken cancellationToken = default) =>
        repository.ListSessionsAsync(customerId, limit, cancellationToken);
}

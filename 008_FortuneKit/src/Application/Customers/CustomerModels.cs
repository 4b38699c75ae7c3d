/*
 * The customer records the practitioner keeps and the reading sessions held with them. A customer
 * without a known birth date carries default(DateOnly); a missing birth time is null. The search
 * row also carries the theme of the customer's latest reading session (null before the first).
 */
using FortuneKit.Domain;

namespace FortuneKit.Application.Customers;

/// <summary>Keyword (blank = everyone) matched against name, kana, contact and memo; Limit rows after Offset.</summary>
public sealed record CustomerSearchQuery(string Keyword, int Limit, int Offset);

public sealed record CustomerDto(
    string CustomerId,
    string DisplayName,
    string Kana,
    DateOnly BirthDate,
    TimeOnly? BirthTime,
    Gender Gender,
    string Contact,
    string Memo,
    string? LastReadingTheme,
    DateTimeOffset CreatedAt);

public sealed record CreateCustomerRequest(
    string DisplayName,
    string Kana,
    DateOnly BirthDate,
    TimeOnly? BirthTime,
    Gender Gender,
    string Contact,
    string Memo);

public sealed record UpdateCustomerRequest(
    string CustomerId,
    string DisplayName,
    string Kana,
    DateOnly BirthDate,
    TimeOnly? BirthTime,
    Gender Gender,
    string Contact,
    string Memo);

public sealed record ReadingSessionDto(
    string SessionId,
    string CustomerId,
    string RuleSetId,
    string Theme,
    string Question,
    string ReadingText,
    string Advice,
    string OutputPath,
    string Memo,
    DateTimeOffset CreatedAt);

public sealed record CreateReadingSessionRequest(
    string CustomerId,
    string RuleSetId,
    string Theme,
    string Question,
    string ReadingText,
    string Advice,
    string OutputPath,
    string Memo);

/// <summary>The customer store; the product registers the SQLite implementation.</summary>
public interface ICustomerRepository
{
    Task EnsureSchemaAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CustomerDto>> SearchAsync(CustomerSearchQuery query, CancellationToken cancellationToken = default);
    Task<CustomerDto?> GetAsync(string customerId, CancellationToken cancellationToken = default);
    Task InsertAsync(CustomerDto customer, CancellationToken cancellationToken = default);
    Task<bool> UpdateAsync(UpdateCustomerRequest request, DateTimeOffset updatedAt, CancellationToken cancellationToken = default);
    /// <summary>Deletes the customer together with all their reading sessions.</summary>
    Task<bool> DeleteAsync(string customerId, CancellationToken cancellationToken = default);
    Task InsertSessionAsync(ReadingSessionDto session, CancellationToken cancellationToken = default);
    /// <summary>The customer's sessions, newest first.</summary>
    Task<IReadOnlyList<ReadingSessionDto>> ListSessionsAsync(string customerId, int limit, CancellationToken cancellationToken = default);
}

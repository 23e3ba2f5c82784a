/*
 * Defines the JSON shapes exchanged with the service's authentication and session endpoints,
 * mapped to camelCase names through JsonPropertyName. Requests are built by filling these objects,
 * and System.Text.Json reads responses into them. Non-nullable strings, nested objects and lists
 * start out filled, so a field missing from a response leaves an empty value rather than null.
 * Nullable members stay null when the field is absent.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace KSeFBatch.Models;

public class AuthChallengeRequest
{
    [JsonPropertyName("contextIdentifier")]
    public ContextIdentifierV2 ContextIdentifier { get; set; } = new ContextIdentifierV2();
}

public class TokenRedeemResponse
{
    /// <summary>
    /// Pre-filled so that code reading the tokens does not meet null when the response omits them.
    /// An explicit JSON null would still set the property to null.
    /// </summary>
    [JsonPropertyName("accessToken")]
    public TokenInfo AccessToken { get; set; } = new TokenInfo();

    [JsonPropertyName("refreshToken")]
    public TokenInfo RefreshToken { get; set; } = new TokenInfo();
}

public class AuthStatusResponse
{
    [JsonPropertyName("processingCode")]
    public int ProcessingCode { get; set; } // 200 = Success, 100 = In Progress

    [JsonPropertyName("processingDescription")]
    public string ProcessingDescription { get; set; } = string.Empty;

    [JsonPropertyName("referenceNumber")]
    public string ReferenceNumber { get; set; } = string.Empty;

    /// <summary>
    /// Null unless the response carries a session token, so callers must check it before use.
    /// </summary>
    [JsonPropertyName("sessionToken")]
    public SessionToken? SessionToken { get; set; }
}

/// <summary>
/// Context returned from session management endpoints (e.g. GET /sessions/active).
/// </summary>
public class SessionContext
{
    /// <summary>
    /// Both members are nullable here, unlike in the request types, so a response without context
    /// leaves them null.
    /// </summary>
    [JsonPropertyName("contextIdentifier")]
    public ContextIdentifier? ContextIdentifier { get; set; }

    [JsonPropertyName("contextName")]
    public ContextName? ContextName { get; set; }
}

public class SessionInitRequest
{
    [JsonPropertyName("formCode")]
    public FormCode FormCode { get; set; } = new FormCode();

    [JsonPropertyName("encryption")]
    public SessionEncryption Encryption { get; set; } = new SessionEncryption();
}

public class FormCode
{
    /// <summary>
    /// These defaults set the form code sent with every new SessionInitRequest. Each value is sent
    /// as given unless the caller overwrites it.
    /// </summary>
    [JsonPropertyName("systemCode")]
    public string SystemCode { get; set; } = "FA (3)";

    [JsonPropertyName("schemaVersion")]
    public string SchemaVersion { get; set; } = "1-0E";

    [JsonPropertyName("targetNamespace")]
    public string TargetNamespace { get; set; } = "http://crd.gov.pl/wzor/2025/06/25/13775/";

    [JsonPropertyName("value")]
    public string Value { get; set; } = "FA";
}

public class SessionEncryption
{
    [JsonPropertyName("encryptedSymmetricKey")]
    public string EncryptedSymmetricKey { get; set; } = string.Empty;

    [JsonPropertyName("initializationVector")]
    public string InitializationVector { get; set; } = string.Empty;
}

/// <summary>
/// Odpowiedź GET /sessions/{sessionId} — KSeF 2.5.
/// </summary>
public class SessionStatusResponse
{
    [JsonPropertyName("processingCode")]
    public int ProcessingCode { get; set; } // 100 = In Progress, 200 = Success, 425/430 = Error

    [JsonPropertyName("processingDescription")]
    public string ProcessingDescription { get; set; } = string.Empty;

    [JsonPropertyName("referenceNumber")]
    public string ReferenceNumber { get; set; } = string.Empty;

    /// <summary>
    /// The paging fields are kept exactly as received. Nothing here checks that the number of list
    /// entries matches them.
    /// </summary>
    [JsonPropertyName("numberOfElements")]
    public int NumberOfElements { get; set; }

    [JsonPropertyName("pageSize")]
    public int PageSize { get; set; }

    [JsonPropertyName("pageOffset")]
    public int PageOffset { get; set; }

    /// <summary>
    /// Statusy faktur w sesji (pole "invoices").
    /// </summary>
    [JsonPropertyName("invoices")]
    public List<SessionInvoiceStatus> Invoices { get; set; } = new List<SessionInvoiceStatus>();

    /// <summary>
    /// Kept alongside Invoices. A response carrying only one of the two lists leaves the other as
    /// an empty list.
    /// </summary>
    [JsonPropertyName("invoiceStatusList")]
    public List<InvoiceStatus> InvoiceStatusList { get; set; } = new List<InvoiceStatus>();
}

/// <summary>
/// Status pojedynczej faktury w sesji — KSeF 2.5 (GET /sessions/{sessionId}).
/// </summary>
public class SessionInvoiceStatus
{
    [JsonPropertyName("ordinalNumber")]
    public int OrdinalNumber { get; set; }

    [JsonPropertyName("invoiceNumber")]
    public string? InvoiceNumber { get; set; }

    /// <summary>
    /// Dates are kept as raw strings and never parsed here, so callers must parse them and handle
    /// the case where they are missing.
    /// </summary>
    [JsonPropertyName("acquisitionDate")]
    public string? AcquisitionDate { get; set; }

    [JsonPropertyName("ksefNumber")]
    public string? KsefNumber { get; set; }

    [JsonPropertyName("upoDownloadUrl")]
    public string? UpoDownloadUrl { get; set; }

    [JsonPropertyName("upoDownloadUrlExpirationDate")]
    public string? UpoDownloadUrlExpirationDate { get; set; }

    [JsonPropertyName("invoicingMode")]
    public string? InvoicingMode { get; set; }

    /// <summary>
    /// Unlike the other dates, this one defaults to an empty string instead of null when absent.
    /// </summary>
    [JsonPropertyName("invoicingDate")]
    public string InvoicingDate { get; set; } = string.Empty;

    /// <summary>
    /// Null when the response carries no status object.
    /// </summary>
    [JsonPropertyName("status")]
    public InvoiceProcessingStatus? Status { get; set; }

    [JsonPropertyName("referenceNumber")]
    public string ReferenceNumber { get; set; } = string.Empty;

    [JsonPropertyName("invoiceHash")]
    public string InvoiceHash { get; set; } = string.Empty;
}

/// <summary>
/// Context of an authentication request, e.g. type "Nip" with the NIP as value.
/// </summary>
public class ContextIdentifierV2
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("value")]
    public string Value { get; set; } = string.Empty;
}

public class TokenInfo
{
    [JsonPropertyName("token")]
    public string Token { get; set; } = string.Empty;

    [JsonPropertyName("validUntil")]
    public string ValidUntil { get; set; } = string.Empty;
}

public class SessionToken
{
    [JsonPropertyName("token")]
    public string Token { get; set; } = string.Empty;

    [JsonPropertyName("context")]
    public SessionContext Context { get; set; } = new SessionContext();
}

public class ContextIdentifier
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("identifier")]
    public string Identifier { get; set; } = string.Empty;
}

public class ContextName
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("tradeName")]
    public string? TradeName { get; set; }

    [JsonPropertyName("fullName")]
    public string FullName { get; set; } = string.Empty;
}

/// <summary>
/// Entry of "invoiceStatusList" in a session status response.
/// </summary>
public class InvoiceStatus
{
    [JsonPropertyName("invoiceNumber")]
    public string InvoiceNumber { get; set; } = string.Empty;

    [JsonPropertyName("ksefReferenceNumber")]
    public string? KsefReferenceNumber { get; set; }

    [JsonPropertyName("elementReferenceNumber")]
    public string ElementReferenceNumber { get; set; } = string.Empty;

    [JsonPropertyName("processingCode")]
    public int ProcessingCode { get; set; }

    [JsonPropertyName("processingDescription")]
    public string ProcessingDescription { get; set; } = string.Empty;

    [JsonPropertyName("acquisitionTimestamp")]
    public string? AcquisitionTimestamp { get; set; }
}

/// <summary>
/// Processing status of one invoice in a session (field "status").
/// </summary>
public class InvoiceProcessingStatus
{
    [JsonPropertyName("code")]
    public int Code { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("details")]
    public List<string> Details { get; set; } = new List<string>();
}

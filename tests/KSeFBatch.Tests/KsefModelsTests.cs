/*
 * Checks how the KSeF request and response models map to JSON through System.Text.Json with
 * default options. The serializer gets no naming policy, so the camelCase names, the property
 * order and the fixed form code all come from the model types themselves. Responses are read from
 * nested samples, and missing fields are checked against the defaults the models set up. A missing
 * field may become an empty string, an empty list, a non-null default object or null.
 */
using System.Text.Json;
using KSeFBatch.Models;
using Xunit;

namespace KSeFBatch.Tests;

public class KsefModelsTests
{
    [Fact]
    public void Session_init_request_serializes_to_camel_case_with_fa3_form_code()
    {
        // Only the encryption values are set here, so the whole formCode object in the expected
        // JSON comes from the request's own default.
        var request = new SessionInitRequest();
        request.Encryption.EncryptedSymmetricKey = "a2V5";
        request.Encryption.InitializationVector = "aXY=";

        // The serializer is called without options, so any change to a model's property names or
        // declaration order breaks this exact string comparison.
        var json = JsonSerializer.Serialize(request);

        Assert.Equal(
            "{\"formCode\":{\"systemCode\":\"FA (3)\",\"schemaVersion\":\"1-0E\",\"targetNamespace\":\"http://crd.gov.pl/wzor/2025/06/25/13775/\",\"value\":\"FA\"}," +
            "\"encryption\":{\"encryptedSymmetricKey\":\"a2V5\",\"initializationVector\":\"aXY=\"}}",
            json);
    }

    [Fact]
    public void Status_responses_read_invoices_and_session_token()
    {
        var session = JsonSerializer.Deserialize<SessionStatusResponse>("""
            {"processingCode":200,"processingDescription":"Sesja przetworzona","referenceNumber":"20260201-SO-1",
             "numberOfElements":1,"pageSize":10,"pageOffset":0,
             "invoices":[{"ordinalNumber":1,"invoiceNumber":"FV/1","ksefNumber":"5261040828-20260201-0100A0B1C2D3-4F",
                          "referenceNumber":"20260201-EE-1","invoiceHash":"aGFzaA==","invoicingDate":"2026-02-01T10:00:00+01:00",
                          "status":{"code":440,"description":"Duplikat faktury","details":["Faktura już istnieje"]}}],
             "invoiceStatusList":[{"invoiceNumber":"FV/2","ksefReferenceNumber":"5261040828-20260201-0100A0B1C2D3-50",
                                   "elementReferenceNumber":"20260201-EE-2","processingCode":200,"processingDescription":"OK",
                                   "acquisitionTimestamp":"2026-02-01T10:00:01Z"}]}
            """)!;
        var auth = JsonSerializer.Deserialize<AuthStatusResponse>("""
            {"processingCode":200,"processingDescription":"OK","referenceNumber":"20260201-AU-1",
             "sessionToken":{"token":"jwt","context":{"contextIdentifier":{"type":"onip","identifier":"5261040828"},
                                                      "contextName":{"type":"fn","tradeName":null,"fullName":"Przykładowa Spółka z o.o."}}}}
            """)!;

        // Assert.Single both checks that exactly one element is present and returns it, so the
        // later asserts can read its fields.
        var invoice = Assert.Single(session.Invoices);
        Assert.Equal("5261040828-20260201-0100A0B1C2D3-4F", invoice.KsefNumber);
        Assert.Equal(440, invoice.Status!.Code);
        Assert.Equal("Duplikat faktury", invoice.Status.Description);
        Assert.Equal(["Faktura już istnieje"], invoice.Status.Details);
        var listed = Assert.Single(session.InvoiceStatusList);
        // Invoice number, KSeF reference and processing code are compared as one tuple, so a
        // failure shows all three values together.
        Assert.Equal(("FV/2", "5261040828-20260201-0100A0B1C2D3-50", 200), (listed.InvoiceNumber, listed.KsefReferenceNumber, listed.ProcessingCode));
        Assert.Equal("jwt", auth.SessionToken!.Token);
        Assert.Equal("5261040828", auth.SessionToken.Context.ContextIdentifier!.Identifier);
        Assert.Equal("Przykładowa Spółka z o.o.", auth.SessionToken.Context.ContextName!.FullName);
        // An explicit JSON null for tradeName stays null on the model rather than being replaced
        // by a default.
        Assert.Null(auth.SessionToken.Context.ContextName.TradeName);
    }

    [Fact]
    public void Missing_fields_leave_the_documented_defaults()
    {
        // Only one field is supplied in each sample, so every other assert here reads a default
        // the model sets itself.
        var session = JsonSerializer.Deserialize<SessionStatusResponse>("""{"invoices":[{"ordinalNumber":1}]}""")!;
        var auth = JsonSerializer.Deserialize<AuthStatusResponse>("{}")!;
        var tokens = JsonSerializer.Deserialize<TokenRedeemResponse>("""{"accessToken":{"token":"a"}}""")!;
        var token = JsonSerializer.Deserialize<SessionToken>("{}")!;

        // A missing collection comes back empty, not null, and a missing description becomes an
        // empty string.
        Assert.Empty(session.InvoiceStatusList);
        Assert.Equal("", session.ProcessingDescription);
        var invoice = Assert.Single(session.Invoices);
        // Status, KsefNumber and SessionToken stay null when absent, unlike the string fields that
        // default to empty.
        Assert.Null(invoice.Status);
        Assert.Null(invoice.KsefNumber);
        Assert.Equal("", invoice.InvoicingDate);
        Assert.Null(auth.SessionToken);
        // A partial access token keeps its default empty ValidUntil, and the missing RefreshToken
        // is still a non-null object with an empty Token.
        Assert.Equal(("a", ""), (tokens.AccessToken.Token, tokens.AccessToken.ValidUntil));
        Assert.Equal("", tokens.RefreshToken.Token);
        // Context is non-null by default, but its ContextIdentifier stays null.
        Assert.Null(token.Context.ContextIdentifier);
    }
}

/*
 * Tests the AI client against a stub chat server started on a free local port. Ask sends one
 * question, collects the streamed pieces through the callback, checks that they join up to the
 * returned text, and parses parameter suggestions from it. The stub's streamed and whole-answer
 * modes must give the same two suggestions.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using BriteDor.App;
using BriteDor.Core.Drive;
using BriteDor.Stubs;
using Xunit;

namespace BriteDor.Tests;

/// <summary>AI-ассистент: AiClient против заглушки чат-сервера, запущенной тестом.</summary>
public class AiTests
{
    private const string Question = "поставь 22.00 = 15 и 22.01 = 20";

    /// <summary>
    /// Binding port 0 lets the system pick a free port. Stopping the listener frees it again so the
    /// stub can bind it.
    /// </summary>
    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static (List<string> Pieces, IReadOnlyList<ParamSuggestion> Suggestions) Ask(bool allowStream)
    {
        int port = FreePort();
        using var server = new ChatServer(port, allowStream);
        server.Start();
        var pieces = new List<string>();
        var text = new AiClient($"http://127.0.0.1:{port}/v1", "stub", "").Ask(Question, "ES580", pieces.Add);
        // In either mode, the pieces joined together must equal the returned text.
        Assert.Equal(text, string.Concat(pieces));
        return (pieces, AiSuggestion.Parse(text));
    }

    private static void AssertBothSuggestions(IReadOnlyList<ParamSuggestion> s)
    {
        var names = ParameterNames.LoadDefault();
        // Checks the order, codes, string values and the names looked up in the default table.
        Assert.Equal([("22.00", "15", "Время разгона"), ("22.01", "20", "Время торможения")],
            s.Select(x => (x.Code, x.Value, names.Name(x.Code))));
    }

    [Fact]
    public void StreamedAnswerGivesTwoSuggestions()
    {
        var (pieces, suggestions) = Ask(allowStream: true);
        // Streaming must deliver the answer in more than one piece.
        Assert.True(pieces.Count > 1);
        AssertBothSuggestions(suggestions);
    }

    [Fact]
    public void WholeJsonAnswerGivesTheSameSuggestions()
    {
        var (pieces, suggestions) = Ask(allowStream: false);
        // Without streaming, the callback receives the whole answer exactly once.
        Assert.Single(pieces);
        AssertBothSuggestions(suggestions);
        // Скобки в прозе перед массивом не прячут предложения.
        AssertBothSuggestions(AiSuggestion.Parse("Время разгона [с] и торможения:\n[{\"code\":\"22.00\",\"value\":15},{\"code\":\"22.01\",\"value\":\"20\"}]"));
    }

    [Fact]
    public void EmptyAddressOrSilentPortIsAnErrorMessage()
    {
        // A blank address fails before any request is made, with an InvalidOperationException
        // message.
        Assert.StartsWith("Адрес сервера ИИ не задан", Assert.Throws<InvalidOperationException>(
            () => new AiClient(" ", "", "").Ask(Question, "", _ => { })).Message);
        // A port that was just freed has no listener, so the request fails with an
        // HttpRequestException.
        Assert.ThrowsAny<HttpRequestException>(() => new AiClient($"http://127.0.0.1:{FreePort()}/v1", "", "").Ask(Question, "", _ => { }));
    }
}

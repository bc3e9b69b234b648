/*
 * Runs whole Help Desk turns against the local Messages API server that Api starts. The assertions
 * show that this server either echoes the user's words or calls the tool named in them and quotes
 * the tool's output back. Agent hooks every AssistantText and Status event into the two lists, so
 * each test reads what the user saw, in order. Approval callbacks decide whether a fix or a ticket
 * goes ahead. A second server on the same port shows the agent carrying on after a failed turn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using WelvoZo.AI;
using Xunit;

// The AI Help Desk's conversation, against the Messages API stand-in.
public class HelpDeskTests
{
    /// <summary>
    /// Every assistant message, in order. xUnit builds a new instance for each test, so the list
    /// starts empty.
    /// </summary>
    private readonly List<string> said = new List<string>();
    /// <summary>
    /// Every status line, in order. An empty string marks the status being cleared.
    /// </summary>
    private readonly List<string> status = new List<string>();

    /// <summary>
    /// The key defaults to the one the server accepts. Any other key makes sign-in fail.
    /// </summary>
    private HelpDeskAgent Agent(Api api, string key = "desk-key")
    {
        var agent = new HelpDeskAgent(key, api.Url);
        agent.AssistantText += said.Add;
        agent.Status += status.Add;
        return agent;
    }

    [Fact]
    public async Task ADiagnosticToolsOutputReachesTheModelAndItsAnswerTheUser()
    {
        using (var pc = new Pc())
        using (var api = new Api("desk-key"))
        {
            await Agent(api).SendAsync("Is my printer service ok? get_services name=Spooler", CancellationToken.None);

            Assert.Equal(new[] { "Results: \"Services matching \"Spooler\":\"" }, said);
            // The tool call shows its own status between two Thinking... lines, and the turn ends
            // by clearing the status.
            Assert.Equal(new[] { "Thinking...", "Checking Windows services...", "Thinking...", "" }, status);
        }
    }

    [Fact]
    public async Task AFixRunsOnlyWhenApproved()
    {
        using (var dir = new Scratch())
        using (var api = new Api("desk-key"))
        {
            string old = dir.File("old.tmp", 3);
            var agent = Agent(api);
            var asked = new List<string>();
            // Declines the fix and records its id and the model's reason, which proves the
            // callback ran once.
            agent.ApproveFix = (fix, reason) => { asked.Add(fix.Id + ": " + reason); return Task.FromResult(false); };

            await agent.SendAsync("Free some space: run_fix fix_id=clear_temp_files reason=junk", CancellationToken.None);
            Assert.Equal(new[] { "clear_temp_files: junk" }, asked);
            Assert.StartsWith("Results: \"The user chose not to run this fix.", said[0]);
            // The declined fix left the three-day-old file in place. Scratch lives under the temp
            // folder that clear_temp_files empties.
            Assert.True(File.Exists(old));

            agent.ApproveFix = (fix, reason) => Task.FromResult(true);
            await agent.SendAsync("Please do: run_fix fix_id=clear_temp_files reason=junk", CancellationToken.None);
            Assert.StartsWith("Results: \"Deleted ", said[1]);
            Assert.False(File.Exists(old));

            // An unknown fix fails inside the tool, and the failure goes back to the model instead
            // of ending the turn.
            await agent.SendAsync("run_fix fix_id=format_disk reason=x", CancellationToken.None);
            Assert.StartsWith("Results: \"The tool failed: Unknown fix \"format_disk\". Valid fixes: create_restore_point, flush_dns,", said[2]);
        }
    }

    [Fact]
    public async Task ATicketOpensOnlyWhenApproved()
    {
        using (var api = new Api("desk-key"))
        {
            var agent = Agent(api);
            string summary = null;
            // No ApproveTicket is set yet, and the reply reports that as the user declining.
            await agent.SendAsync("open_support_ticket summary=Printer_offline", CancellationToken.None);
            Assert.Equal("Results: \"The user chose not to send it to a person right now.\"", said[0]);

            agent.ApproveTicket = s => { summary = s; return Task.FromResult(true); };
            await agent.SendAsync("open_support_ticket summary=Printer_offline", CancellationToken.None);
            Assert.Equal("Printer_offline", summary);
            Assert.StartsWith("Results: \"The request was sent with your summary", said[1]);
        }
    }

    [Fact]
    public async Task AFailedTurnIsDescribedAndRolledBack()
    {
        var api = new Api("desk-key");
        int port = api.Port;
        // other-key doesn't match the server's desk-key, so the first turn is refused.
        var agent = Agent(api, "other-key");
        try
        {
            var error = await Assert.ThrowsAnyAsync<Exception>(() => agent.SendAsync("hello", CancellationToken.None));
            Assert.StartsWith("The AI Help Desk could not sign in.", HelpDeskAgent.DescribeError(error));
            Assert.Equal("", status[status.Count - 1]);
        }
        finally { api.Dispose(); }

        // A fresh server on the same port accepts the agent's key. The single reply echoes only
        // the new question, so the failed turn left no assistant text.
        using (new Api("other-key", port))
        {
            await agent.SendAsync("are you there?", CancellationToken.None);
            Assert.Equal(new[] { "You asked: are you there?" }, said);
        }
        Assert.Equal("Stopped.", HelpDeskAgent.DescribeError(new OperationCanceledException()));
        Assert.StartsWith("Could not reach the AI Help Desk.", HelpDeskAgent.DescribeError(new IOException("reset")));
    }

    [Fact]
    public async Task AServerIsOfferedNoFix()
    {
        using (var api = new Api("desk-key"))
        using (new Reg().Set(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType", "Server Core"))
        {
            var agent = Agent(api);
            // Throws if it is reached. The plain echo below shows that run_fix wasn't called on a
            // Server Core install.
            agent.ApproveFix = (fix, reason) => throw new InvalidOperationException("no fix on a server");
            await agent.SendAsync("run_fix fix_id=flush_dns reason=dns", CancellationToken.None);
            Assert.Equal(new[] { "You asked: run_fix fix_id=flush_dns reason=dns" }, said);
        }
    }
}

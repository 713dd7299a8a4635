/*
 * Power-command tests use the test Agent's controllable clock: time is moved up to just before the
 * deadline and then past it, and the command state is polled, because execution happens in the
 * background once the delay ends. RecordingPowerActions lists every executed action, so a test can
 * show both what ran and that nothing ran.
 */
namespace WakeAgent.Tests;

public class PowerTests
{
    /// <summary>
    /// Offers every action in Wire.Actions but throws Win32Exception 5 for each one, so capability
    /// checks pass and only the Windows call fails.
    /// </summary>
    sealed class RefusingPower : IPowerActions
    {
        public string[] Capabilities => Wire.Actions;
        public void Execute(string action) => throw new System.ComponentModel.Win32Exception(5);
    }

    [Theory]
    [InlineData(5, 5)]
    [InlineData(null, 30)]
    public async Task CommandRunsOnceAfterItsDelay(int? requested, int seconds)
    {
        using var agent = new Agent();
        var phone = Agent.Id(agent.Pair("sleep"));
        var command = agent.Engine.Submit(phone, agent.Command("sleep", requested));
        // Stopping 1 ms short of the deadline must leave the command pending: 5 s when 5 is
        // requested, and 30 s when no delay is given.
        agent.Clock.Advance(TimeSpan.FromSeconds(seconds) - TimeSpan.FromMilliseconds(1));
        // A real short wait gives background work the chance to run, so an early execution would
        // show up in the pending check.
        await Task.Delay(50);
        Assert.Equal("pending", agent.Engine.GetCommand(phone, command.Id).State);
        agent.Clock.Advance(TimeSpan.FromMilliseconds(1));
        await Agent.Until(() => agent.Engine.GetCommand(phone, command.Id).State == "initiated");
        Assert.Equal(["sleep"], ((RecordingPowerActions)agent.Power).Executed);
    }

    [Fact]
    public async Task CommandCancelledOnThePcNeverRuns()
    {
        using var agent = new Agent();
        var phone = Agent.Id(agent.Pair("restart"));
        var command = agent.Engine.Submit(phone, agent.Command("restart"));
        // A null phone id is the PC-side cancel. A second cancel after the command has settled is
        // refused with 409.
        Assert.Equal("cancelled", agent.Engine.Cancel(null, command.Id).State);
        agent.Clock.Advance(TimeSpan.FromSeconds(30));
        await Task.Delay(50);
        Assert.Equal("cancelled", agent.Engine.GetCommand(phone, command.Id).State);
        Assert.Empty(((RecordingPowerActions)agent.Power).Executed);
        Assert.Equal(409, Assert.Throws<AgentException>(() => agent.Engine.Cancel(null, command.Id)).Status);
    }

    [Fact]
    public async Task LostNetworkDuringTheWaitFailsTheCommandWithTheEngineMessage()
    {
        using var agent = new Agent();
        var phone = Agent.Id(agent.Pair("lock"));
        var command = agent.Engine.Submit(phone, agent.Command("lock"));
        // The network goes down before the 5 s lock delay ends, so at the deadline the command
        // fails with the engine's message and is never executed.
        agent.NetworkUp = false;
        agent.Clock.Advance(TimeSpan.FromSeconds(5));
        await Agent.Until(() => agent.Engine.Commands[0].State == "failed");
        Assert.Equal("Agent is paused or the selected private network is unavailable.", agent.Engine.Commands.Single(c => c.Id == command.Id).Error);
        Assert.Empty(((RecordingPowerActions)agent.Power).Executed);
    }

    [Fact]
    public async Task RefusalByWindowsFailsTheCommandWithTheGenericMessage()
    {
        using var agent = new Agent(new RefusingPower());
        var phone = Agent.Id(agent.Pair("shutdown"));
        var command = agent.Engine.Submit(phone, agent.Command("shutdown"));
        agent.Clock.Advance(TimeSpan.FromSeconds(5));
        await Agent.Until(() => agent.Engine.GetCommand(phone, command.Id).State == "failed");
        // The Win32Exception detail is not passed on: the phone receives only this generic text.
        Assert.Equal("Windows could not perform this action. Check the PC and its power settings.", agent.Engine.GetCommand(phone, command.Id).Error);
    }

    [Fact]
    public void ActionThePcDoesNotOfferIsRefused()
    {
        // The PC offers lock and sleep and the phone asks for lock and hibernate, so only lock is
        // granted, and hibernate is then refused with 403.
        using var agent = new Agent(new RecordingPowerActions("lock", "sleep"));
        var phone = Agent.Id(agent.Pair("lock", "hibernate"));
        Assert.Equal(["lock"], agent.Engine.Device(phone).Capabilities);
        Assert.Equal(403, Assert.Throws<AgentException>(() => agent.Engine.Submit(phone, agent.Command("hibernate"))).Status);
    }
}

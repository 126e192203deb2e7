/*
 * Runs the real connector against the Hub class on the loopback port. RecordingCallbacks queues a
 * string for each callback made on the receiver thread, so the test thread can wait for them in
 * order. It answers the Get calls with fixed values. Each test checks both the order of the
 * callbacks and the decoded answers the Hub receives.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GARTARO.TangentWrapper;
using TangentHub;
using Xunit;

namespace TangentWrapper.Tests;

// One class, so that the tests take the Hub's port one after another.
public class TangentConnectorTests
{
    // The editor's side: records each call and answers with values of its own.
    private class RecordingCallbacks : ITangentCommandsCallbacks
    {
        /// <summary>
        /// A thread-safe queue: the receiver thread adds to it and Expect takes from it.
        /// </summary>
        public readonly BlockingCollection<string> Calls = new();

        /// <summary>
        /// Starts at 1, so the first ModeValue answer reads 1.
        /// </summary>
        private uint m_Mode = 1;

        public void SetParameter(uint argParID, float argDelta) => Calls.Add($"SetParameter {argParID} {argDelta}");

        public void ResetParameter(uint argParID) => Calls.Add($"ResetParameter {argParID}");

        public void GetParameter(uint argParID, out float argValue, out bool argIsDefault)
        {
            (argValue, argIsDefault) = (0.75f, false);
            Calls.Add($"GetParameter {argParID}");
        }

        public void SetMenu(uint argParID, int argDelta) => Calls.Add($"SetMenu {argParID} {argDelta}");

        public void ResetMenu(uint argParID) => Calls.Add($"ResetMenu {argParID}");

        public void GetMenuString(uint argParID, out string argValue, out bool argIsDefault)
        {
            (argValue, argIsDefault) = ("Item 4", true);
            Calls.Add($"GetMenuString {argParID}");
        }

        public void TriggerAction(uint argParID, bool argIsOn) => Calls.Add($"TriggerAction {argParID} {argIsOn}");

        /// <summary>
        /// The assignment inside the string both records and stores the mode, so the GetMode that
        /// follows returns 2.
        /// </summary>
        public void SetMode(uint argModeId) => Calls.Add($"SetMode {m_Mode = argModeId}");

        public uint GetMode()
        {
            Calls.Add("GetMode");
            return m_Mode;
        }

        public void SetHubConnected(uint argProtocol, List<string> argDevices) => Calls.Add($"SetHubConnected {argProtocol} {string.Join(",", argDevices)}");

        public void CommandsAreReceived() => Calls.Add("CommandsAreReceived");

        public void Expect(params string[] argCalls)
        {
            foreach (string call in argCalls)
            {
                // A 5-second timeout fails the test with a message instead of hanging when an
                // expected call never comes.
                Assert.True(Calls.TryTake(out string taken, 5000), $"no call, expected {call}");
                Assert.Equal(call, taken);
            }
        }
    }

    [Fact]
    public void HandsPanelCommandsToTheCallbacksAndAnswersTheHub()
    {
        using Hub hub = new(5000);
        RecordingCallbacks callbacks = new();
        using TangentPropertyProviderWrapper provider = new();
        using TangentConnectorWrapper connector = new(callbacks);
        // The Hub already listens from its constructor, so the first connection attempt can
        // succeed.
        connector.StartReceiver();

        // 0x07 is not in the receiver's panel names, so it arrives as "7".
        hub.Accept(0x0A, 0x07);
        // The handshake packet gives SetHubConnected, then GetMode for the ModeValue answer, then
        // CommandsAreReceived at the packet's end.
        callbacks.Expect("SetHubConnected 5 Wave,7", "GetMode", "CommandsAreReceived");
        string folder = Path.GetDirectoryName(typeof(TangentConnectorWrapper).Assembly.Location);
        Assert.Equal($"ApplicationDefinition \"Capture One\" \"{folder}\" \"\"", hub.Receive());
        Assert.Equal("ModeValue 1", hub.Receive());

        // Six commands in one packet. "value 38" adds a second GetParameter with no SetParameter,
        // and actions get no answer, so four answers follow.
        hub.Send("change 38 0.5; value 38; menu 139 -1; on 77; off 77; mode 2");
        callbacks.Expect("SetParameter 38 0.5", "GetParameter 38", "GetParameter 38", "SetMenu 139 -1", "GetMenuString 139",
            "TriggerAction 77 True", "TriggerAction 77 False", "SetMode 2", "GetMode", "CommandsAreReceived");
        Assert.Equal("ParameterValue 38 0.75 False", hub.Receive());
        Assert.Equal("ParameterValue 38 0.75 False", hub.Receive());
        Assert.Equal("MenuString 139 \"Item 4\" True", hub.Receive());
        Assert.Equal("ModeValue 2", hub.Receive());
    }

    [Fact]
    public void RetriesUntilTheHubListensDropsAPacketsUnknownCommandAndClosesOnDispose()
    {
        RecordingCallbacks callbacks = new();
        TangentConnectorWrapper connector = new(callbacks);
        connector.StartReceiver();
        // The Hub does not listen yet, so the first connection attempt likely fails and a retry a
        // second later connects.
        Thread.Sleep(300);
        using Hub hub = new(5000);
        hub.Accept(0x11);
        callbacks.Expect("SetHubConnected 5 Ripple", "GetMode", "CommandsAreReceived");
        // Discards the ApplicationDefinition and ModeValue answers to the handshake.
        hub.Receive();
        hub.Receive();

        // 0x0A has no case in the receiver, so the rest of this packet, including "value 38", is
        // dropped and only CommandsAreReceived is recorded.
        hub.Send("transport 1 0; value 38");
        hub.Send("reset 38");
        callbacks.Expect("CommandsAreReceived", "ResetParameter 38", "GetParameter 38", "CommandsAreReceived");
        Assert.Equal("ParameterValue 38 0.75 False", hub.Receive());

        connector.Dispose();
        // The second Dispose must do nothing.
        connector.Dispose();
        // Null means the connector closed the connection.
        Assert.Null(hub.Receive());
        // No callback may follow disposal.
        Assert.Empty(callbacks.Calls);
    }
}

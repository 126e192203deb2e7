// Plays the photo editor: hands its callbacks to the connector and prints each command the panels send.
using System;
using System.Collections.Generic;
using GARTARO.TangentWrapper;

// The provider is created first and disposed last, around the connector's whole lifetime.
TangentPropertyProviderWrapper provider = new();
TangentConnectorWrapper connector = new(new EditorCallbacks());
// The receiver retries every second until a Hub listens, so starting before the Hub is fine.
connector.StartReceiver();
Console.WriteLine("Connecting to the Tangent Hub on port 64246; press Enter to quit");
// Blocks this thread while the receiving thread prints the callbacks.
Console.ReadLine();
connector.Dispose();
provider.Dispose();

// Keeps the parameter values within their ranges, the menu positions and the mode.
class EditorCallbacks : ITangentCommandsCallbacks
{
    /// <summary>
    /// A missing key reads as 0, the default value.
    /// </summary>
    private readonly Dictionary<uint, float> m_Parameters = new();

    private readonly Dictionary<uint, int> m_Menus = new();

    /// <summary>
    /// Starts at 0 until the Hub sends a mode.
    /// </summary>
    private uint m_Mode;

    private static Ranges RangeOf(uint argParID)
    {
        // Exposure is clamped to -4..4 and everything else to -100..100. The third value is not
        // used here.
        return argParID == (uint)TangentID.ExposureSlider ? new Ranges(-4f, 4f, 0.01f) : new Ranges(-100f, 100f, 1f);
    }

    public void SetParameter(uint argParID, float argDelta)
    {
        Ranges range = RangeOf(argParID);
        // Adds the delta, then clamps: an exposure of 3.9 plus 0.5 gives 4.4, stored as 4.
        m_Parameters[argParID] = Math.Clamp(m_Parameters.GetValueOrDefault(argParID) + argDelta, range.GetMin(), range.GetMax());
        Console.WriteLine($"SetParameter {(TangentID)argParID} {argDelta}");
    }

    public void ResetParameter(uint argParID)
    {
        // Removing the key sends the value back to 0, which GetParameter reports as the default.
        m_Parameters.Remove(argParID);
        Console.WriteLine($"ResetParameter {(TangentID)argParID}");
    }

    public void GetParameter(uint argParID, out float argValue, out bool argIsDefault)
    {
        argValue = m_Parameters.GetValueOrDefault(argParID);
        // A value brought back to 0 by deltas also counts as default.
        argIsDefault = argValue == 0f;
        Console.WriteLine($"GetParameter {(TangentID)argParID} = {argValue}");
    }

    public void SetMenu(uint argParID, int argDelta)
    {
        // Positions have no bounds, so a delta of -1 from nothing gives "Item -1".
        m_Menus[argParID] = m_Menus.GetValueOrDefault(argParID) + argDelta;
        Console.WriteLine($"SetMenu {(TangentID)argParID} {argDelta}");
    }

    public void ResetMenu(uint argParID)
    {
        m_Menus.Remove(argParID);
        Console.WriteLine($"ResetMenu {(TangentID)argParID}");
    }

    public void GetMenuString(uint argParID, out string argValue, out bool argIsDefault)
    {
        int position = m_Menus.GetValueOrDefault(argParID);
        argValue = $"Item {position}";
        // Position 0, including a reset menu, is the default.
        argIsDefault = position == 0;
        Console.WriteLine($"GetMenuString {(TangentID)argParID} = {argValue}");
    }

    public void TriggerAction(uint argParID, bool argIsOn)
    {
        Console.WriteLine($"TriggerAction {(TangentID)argParID} {(argIsOn ? "on" : "off")}");
    }

    public void SetMode(uint argModeId)
    {
        m_Mode = argModeId;
        Console.WriteLine($"SetMode {argModeId}");
    }

    public uint GetMode()
    {
        Console.WriteLine($"GetMode = {m_Mode}");
        return m_Mode;
    }

    public void SetHubConnected(uint argProtocol, List<string> argDevices)
    {
        Console.WriteLine($"SetHubConnected protocol {argProtocol}, panels: {string.Join(", ", argDevices)}");
    }

    public void CommandsAreReceived()
    {
        Console.WriteLine("CommandsAreReceived");
    }
}

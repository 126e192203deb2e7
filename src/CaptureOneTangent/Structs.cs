using std;

namespace GARTARO.CaptureOneTangent;

// Native part of TangentConnectorWrapper, allocated with 48 bytes.
internal struct CaptureOneTangentConnector
{
    // GCHandle of the TangentReceiver that holds the editor's ITangentCommandsCallbacks.
    public nint m_Receiver;
}

// Native part of TangentPropertyProviderWrapper, allocated with 24 bytes.
internal struct CaptureOneTangentPropertyProvider
{
    /// <summary>
    /// Zero once CreatePropertyProvider or ReleaseProviderHandle has run on it.
    /// </summary>
    public ProviderHandle m_Handle;
}

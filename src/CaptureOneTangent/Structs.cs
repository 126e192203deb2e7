using std;

namespace GARTARO.CaptureOneTangent;

// Native part of TangentConnectorWrapper, allocated with 48 bytes.
public struct CaptureOneTangentConnector
{
    // GCHandle of the editor's ITangentCommandsCallbacks.
    public nint m_Callbacks;
}

// Native part of TangentPropertyProviderWrapper, allocated with 24 bytes.
public struct CaptureOneTangentPropertyProvider
{
    public ProviderHandle m_Handle;
}

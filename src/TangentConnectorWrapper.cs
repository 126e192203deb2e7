using System;
using System.Runtime.InteropServices;
using GARTARO.CaptureOneTangent;

namespace GARTARO.TangentWrapper;

public class TangentConnectorWrapper : IDisposable
{
    private unsafe CaptureOneTangentConnector* m_pConnector;

    private unsafe void ReleaseNativeConnector()
    {
        CaptureOneTangentConnector* pointer = m_pConnector;
        if (pointer != null)
        {
            Module1.ReleaseTangentConnector(pointer);
            Module1.delete(pointer, 48uL);
            m_pConnector = null;
        }
    }

    private void DisposeManaged()
    {
        ReleaseNativeConnector();
    }

    public unsafe void StartReceiver()
    {
        CaptureOneTangentConnector* ptr = m_pConnector;
        if (ptr != null)
        {
            Module1.IsTangentConnectorValid(ptr);
            GC.KeepAlive(this);
        }
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            DisposeManaged();
        }
        else
        {
            ReleaseNativeConnector();
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}

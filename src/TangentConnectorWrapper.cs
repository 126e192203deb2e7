/*
 * Owns a native Tangent connector held in a 48-byte native block. The constructor builds the
 * connector with the caller's callbacks and keeps the returned pointer, which is null if
 * allocation failed. StartReceiver acts only when that pointer is set and the native side reports
 * it valid. Dispose or the finalizer release it once and clear the pointer.
 */
using System;
using GARTARO.CaptureOneTangent;

namespace GARTARO.TangentWrapper;

public class TangentConnectorWrapper : IDisposable
{
    private unsafe CaptureOneTangentConnector* m_pConnector;

    public unsafe TangentConnectorWrapper(ITangentCommandsCallbacks argCallbacks)
    {
        CaptureOneTangentConnector* ptr = (CaptureOneTangentConnector*)NativeMethods.Allocate(48uL);
        // If the native create call throws, this stays false and the finally block frees the
        // allocation so it is not leaked.
        bool constructed = false;
        CaptureOneTangentConnector* result;
        try
        {
            if (ptr != null)
            {
                result = NativeMethods.CreateTangentConnector(ptr, argCallbacks);
            }
            else
            {
                result = null;
            }
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                NativeMethods.delete(ptr, 48uL);
            }
        }
        m_pConnector = result;
        // Keeps this object reachable until the pointer is stored, so the finalizer cannot run
        // mid-construction.
        GC.KeepAlive(this);
    }

    ~TangentConnectorWrapper()
    {
        Dispose(disposing: false);
    }

    private unsafe void ReleaseNativeConnector()
    {
        if (m_pConnector != null)
        {
            NativeMethods.ReleaseTangentConnector(m_pConnector);
            // The connector is released before its block is freed, and the pointer is then nulled
            // so a repeat Dispose or the finalizer does nothing.
            NativeMethods.delete(m_pConnector, 48uL);
            m_pConnector = null;
        }
    }

    private void DisposeManaged()
    {
        ReleaseNativeConnector();
    }

    public unsafe void StartReceiver()
    {
        if (m_pConnector != null)
        {
            if (NativeMethods.IsTangentConnectorValid(m_pConnector))
            {
                NativeMethods.StartTangentReceiver(m_pConnector);
            }
            GC.KeepAlive(this);
        }
    }

    protected virtual void Dispose(bool disposing)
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

/*
 * Owns a native property provider held in a 24-byte native block, created without arguments. Its
 * constructor and cleanup follow the same pattern: allocate and construct, free the block if
 * construction throws, and store the resulting pointer. Disposal, explicit or by finalizer,
 * releases the provider and frees the block once.
 */
using System;
using GARTARO.CaptureOneTangent;

namespace GARTARO.TangentWrapper;

public class TangentPropertyProviderWrapper : IDisposable
{
    private unsafe CaptureOneTangentPropertyProvider* m_pPropertiesProvider;

    public unsafe TangentPropertyProviderWrapper()
    {
        CaptureOneTangentPropertyProvider* ptr = (CaptureOneTangentPropertyProvider*)NativeMethods.Allocate(24uL);
        // Stays false if CreatePropertyProvider throws, so the finally block frees the 24 bytes
        // instead of leaking them.
        bool constructed = false;
        CaptureOneTangentPropertyProvider* result;
        try
        {
            if (ptr != null)
            {
                result = NativeMethods.CreatePropertyProvider(ptr);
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
                NativeMethods.delete(ptr, 24uL);
            }
        }
        m_pPropertiesProvider = result;
        GC.KeepAlive(this);
    }

    ~TangentPropertyProviderWrapper()
    {
        Dispose(disposing: false);
    }

    private unsafe void ReleaseNativeProvider()
    {
        if (m_pPropertiesProvider != null)
        {
            // Release goes through a std.ProviderHandle pointer cast from the same address, and it
            // runs before the block is freed.
            NativeMethods.ReleaseProviderHandle((std.ProviderHandle*)m_pPropertiesProvider);
            NativeMethods.delete(m_pPropertiesProvider, 24uL);
            // Clearing the pointer makes later Dispose or finalizer calls skip the release.
            m_pPropertiesProvider = null;
        }
    }

    private void DisposeManaged()
    {
        ReleaseNativeProvider();
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            DisposeManaged();
        }
        else
        {
            ReleaseNativeProvider();
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}

/*
 * Implements the connector's native entry points in managed code. Memory comes from NativeMemory,
 * and the provider functions only zero their structs. CreateTangentConnector wraps a new
 * TangentReceiver in a GCHandle and stores it as an nint in the connector struct. Start, Release
 * and IsValid recover the receiver from that field. Release stops the receiver, frees the handle
 * and zeroes the field, so a second release does nothing and validity turns false.
 */
using System.Runtime.InteropServices;
using GARTARO.TangentWrapper;
using std;

namespace GARTARO.CaptureOneTangent;

internal static unsafe class NativeMethods
{
    public static void* Allocate(ulong argSize)
    {
        return NativeMemory.Alloc((nuint)argSize);
    }

    public static void delete(void* argPointer, ulong argSize)
    {
        NativeMemory.Free(argPointer);
    }

    public static CaptureOneTangentPropertyProvider* CreatePropertyProvider(CaptureOneTangentPropertyProvider* argProvider)
    {
        *argProvider = default;
        return argProvider;
    }

    public static void ReleaseProviderHandle(ProviderHandle* argHandle)
    {
        *argHandle = default;
    }

    public static CaptureOneTangentConnector* CreateTangentConnector(CaptureOneTangentConnector* argConnector, ITangentCommandsCallbacks argCallbacks)
    {
        // The GCHandle keeps the receiver alive while only this nint refers to it, until
        // ReleaseTangentConnector frees it.
        argConnector->m_Receiver = GCHandle.ToIntPtr(GCHandle.Alloc(new TangentReceiver(argCallbacks)));
        return argConnector;
    }

    public static void StartTangentReceiver(CaptureOneTangentConnector* argConnector)
    {
        ((TangentReceiver)GCHandle.FromIntPtr(argConnector->m_Receiver).Target).Start();
    }

    public static void ReleaseTangentConnector(CaptureOneTangentConnector* argConnector)
    {
        if (argConnector->m_Receiver != 0)
        {
            GCHandle receiver = GCHandle.FromIntPtr(argConnector->m_Receiver);
            ((TangentReceiver)receiver.Target).Stop();
            receiver.Free();
            argConnector->m_Receiver = 0;
        }
    }

    public static bool IsTangentConnectorValid(CaptureOneTangentConnector* argConnector)
    {
        return argConnector->m_Receiver != 0;
    }
}

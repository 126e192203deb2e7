using System.Runtime.InteropServices;
using GARTARO.TangentWrapper;
using std;

namespace GARTARO.CaptureOneTangent;

public static unsafe class Module1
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

    public static void yt(ProviderHandle* argHandle)
    {
        *argHandle = default;
    }

    public static CaptureOneTangentConnector* CreateTangentConnector(CaptureOneTangentConnector* argConnector, ITangentCommandsCallbacks argCallbacks)
    {
        argConnector->m_Callbacks = GCHandle.ToIntPtr(GCHandle.Alloc(argCallbacks));
        return argConnector;
    }

    public static void ReleaseTangentConnector(CaptureOneTangentConnector* argConnector)
    {
        if (argConnector->m_Callbacks != 0)
        {
            GCHandle.FromIntPtr(argConnector->m_Callbacks).Free();
            argConnector->m_Callbacks = 0;
        }
    }

    public static bool IsTangentConnectorValid(CaptureOneTangentConnector* argConnector)
    {
        return argConnector->m_Callbacks != 0;
    }
}

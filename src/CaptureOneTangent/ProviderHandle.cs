namespace std;

// The property provider's handle, its first member; NativeMethods.ReleaseProviderHandle releases it.
internal struct ProviderHandle
{
    /// <summary>
    /// Zero after NativeMethods.ReleaseProviderHandle.
    /// </summary>
    public nint m_pProvider;
}

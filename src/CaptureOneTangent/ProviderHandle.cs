namespace std;

// The property provider's handle, its first member; Module1.ReleaseProviderHandle releases it.
internal struct ProviderHandle
{
    public nint m_pProvider;
}

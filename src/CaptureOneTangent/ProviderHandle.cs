namespace std;

// The property provider's handle, its first member; Module1.yt releases it.
internal struct ProviderHandle
{
    public nint m_pProvider;
}

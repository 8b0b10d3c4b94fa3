/*
 * Enumerates three dispatch sources: SignIn, SignedIn and HttpRequest.
 */
namespace WelraDex
{
    public enum DispatchSource
    {
        SignIn,
        SignedIn,
        HttpRequest,
    }
}

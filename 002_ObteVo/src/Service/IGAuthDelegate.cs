/*
 * Receives the Google sign-in outcome: a token, a failure with message and exception, or a cancel.
 */
using System;
namespace ObteVo.Service
{
    public interface IGAuthDelegate
    {
        void OnAuthenticationCompleted(GoogleOAuthToken token);
        void OnAuthenticationFailed(String message, Exception exception);
        void OnAuthenticationCanceled();
    }
}

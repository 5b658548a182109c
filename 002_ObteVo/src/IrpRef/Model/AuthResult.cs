/*
 * Result of an authentication attempt: a success flag, a token and an error message.
 */
namespace ObteVo.IrpRef.Model {
    public class AuthResult {
        public bool IsSuccess;
        public string Token;
        public string ErrMessage;
    }
}

/*
 * Read-only pair of a request code and a verification code. The constructor is internal, so only
 * this assembly creates instances, and neither value can change afterwards.
 */
namespace Plugin.Entities
{
    public class RequestReturn
    {
        private string _requestCode;
        private string _verificationCode;

        internal RequestReturn(string requestCode, string verificationCode)
        {
            _requestCode = requestCode;
            _verificationCode = verificationCode;
        }

        public string RequestCode { get { return _requestCode; } }

        public string VerificationCode { get { return _verificationCode; } }
    }
}

/*
 * Holds two fixed English messages: one for a login the FTP server refused, one for a failed test
 * upload.
 */
namespace MekmTranslator
{
    /// <summary>Texts shared across the program, in English.</summary>
    public static class CommonTranslations
    {
        public const string FtpLoginError = "The FTP server refused the login. Please check the user name and the password.";
        public const string FtpError = "The test upload to the FTP server failed. Please check the server, the port and the proxy settings.";
    }
}

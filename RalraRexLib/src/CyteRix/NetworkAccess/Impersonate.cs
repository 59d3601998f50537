using System;
using System.Security.Principal;
using System.Runtime.InteropServices;
 
namespace CyteRix.NetworkAccess
{
    /// <summary>
    /// Impersonation of a user. Allows to execute code under another
    /// user context.
    /// </summary>		
    public class Impersonate : IDisposable
    {
        #region Private members		
        // Specifies a logon operation that is appropriate for most interactive logons.
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        // Specifies a logon operation that is appropriate for network logons.
        private const int LOGON32_LOGON_NETWORK = 3;
        //Specifies logon that clone current token 
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        // Specifies that the default provider be used.
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        // This provider is available only on Windows 2000 and Windows NT version 4.0 
        private const int LOGON32_PROVIDER_WINNT50 = 3;
        // This provider is available only on Windows NT version 3.51
        private const int LOGON32_PROVIDER_WINNT40 = 2;
        // This provider is available only on Windows NT version 3.5
        private const int LOGON32_PROVIDER_WINNT35 = 1;
        
        // To track the state of the object.
        private bool _disposed = false;

        /// <summary>
        /// Undone on dispose to end the impersonation on the thread that created it.
        /// </summary>
        private WindowsImpersonationContext _impersonatedUser;
        private IntPtr _token = IntPtr.Zero;
        private IntPtr _dupToken = IntPtr.Zero;
        #endregion

        #region Private Win32 APIs

        // These are the Win32 API methods that are called by the public methods.
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LogonUser(string lpszUsername,
            string lpszDomain,
            string lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            ref IntPtr phToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern unsafe int FormatMessage(int dwFlags, ref IntPtr lpSource,
            int dwMessageId, int dwLanguageId, ref string lpBuffer, int nSize, IntPtr* arguments);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool DuplicateToken(IntPtr existingTokenHandle,
            int SECURITY_IMPERSONATION_LEVEL, ref IntPtr duplicateTokenHandle);

        #endregion
        
        #region Public properties

        /// <summary>
        /// Gets the info of the impersonated user.
        /// </summary>
        public WindowsImpersonationContext impersonatedUser
        {
            get { return _impersonatedUser; }
        }

        /// <summary>
        /// Gets the token for the impersonated user.
        /// </summary>
        public IntPtr token
        {
            get { return _token; }
        }

        /// <summary>
        /// Gets the duplicate token of the impersonated user.
        /// </summary>
        public IntPtr dupToken
        {
            get { return _dupToken; }
        }
        #endregion
        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>	
        public Impersonate(string user, string password, string targetShare)
        {
            // Both handles start at zero so a failed logon leaves nothing valid to close.
            _token = IntPtr.Zero;
            _dupToken = IntPtr.Zero;
            // NEW_CREDENTIALS keeps the local identity and uses the given credentials only for
            // outbound network access; the share path is passed as the domain argument.
            bool returnValue = LogonUser(user,
                targetShare,
                password,
                LOGON32_LOGON_NEW_CREDENTIALS,
                LOGON32_PROVIDER_DEFAULT,
                ref _token);

            if (returnValue == false)
            {
                // Throws, so a failed logon never reaches the token duplication below.
                RaiseLastError();
            }

            // Level 2 is the impersonation level required for the WindowsIdentity built below.
            returnValue = DuplicateToken(_token, 2, ref _dupToken);

            if (returnValue == false)
            {
                RaiseLastError();
            }

            WindowsIdentity wid = new WindowsIdentity(_dupToken);
            // Impersonation applies to the calling thread only, so this object must be created and
            // disposed on the same thread.
            _impersonatedUser = wid.Impersonate();
        }
        #endregion

        /// <summary>
        /// Gets the system message text for a WIN32 error code
        /// returned from an external call.
        /// </summary>	
        public static unsafe string GetErrorMessage(int errorCode)
        {
            int FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
            int FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
            int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
            int messageSize = 255;
            string lpMsgBuf = "";

            int dwFlags = FORMAT_MESSAGE_ALLOCATE_BUFFER | FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS;

            IntPtr ptrlpSource = IntPtr.Zero;
            IntPtr ptrArguments = IntPtr.Zero;

            int retVal = FormatMessage(dwFlags, ref ptrlpSource, errorCode, 0, ref lpMsgBuf, messageSize, &ptrArguments);

            CloseHandle(ptrlpSource);
            CloseHandle(ptrArguments);

            // A zero return means no text was produced for the code; an exception is thrown
            // instead of returning an empty message.
            if (0 == retVal)
            {
                throw new System.ApplicationException(String.Format("Failed to format message for error code '{0}'.", errorCode));
            }

            return lpMsgBuf;
        }

        /// <summary>
        /// Raises a System.ApplicationException based on a WIN32 error code
        /// returned from an external call.
        /// </summary>
        private static void RaiseLastError()
        {
            // Valid only because the imports set SetLastError and nothing else calls into Win32
            // between the failing call and this read.
            int error = Marshal.GetLastWin32Error();
            string message = GetErrorMessage(error);

            throw new System.ApplicationException(message);
        } 

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Undo can throw when called off the impersonating thread; that is swallowed so the token
        /// handles are still closed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                try
                {
                    _impersonatedUser.Undo();
                }
                catch (Exception ex)
                { }

                CloseHandle(_token);
                CloseHandle(_dupToken);

                // Marks the object done so a second Dispose neither undoes nor closes handles
                // twice.
                _disposed = true;
            }
        }
        #endregion
    }
}

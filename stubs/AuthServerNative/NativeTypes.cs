// Stand-in for the native sign-in (auth) server's generated bindings: the std types that carry its
// callback parameters as native memory, each string a NUL-terminated UTF-8 buffer.
using System.Runtime.InteropServices;

namespace std
{
    public unsafe struct basic_string
    {
        public byte* data;

        public string CStr()
        {
            return data == null ? string.Empty : Marshal.PtrToStringUTF8((IntPtr)data);
        }
    }

    public struct auth_server_OAuth_redirect_callback_params
    {
        public basic_string error_message;
        public basic_string redirect_link;
    }

    public struct SignedInCallback
    {
        public basic_string error_message;
        public bool wasSuccessful;
    }

    public unsafe struct HttpReqCallBackParams
    {
        public basic_string error_message;
        public basic_string url;
        public basic_string requestType;
        public basic_string* headerKeys;
        public basic_string* headerVals;
        public int numHeaders;
        public basic_string body;
        public basic_string jsonData;
        public bool hasJsonData;
        public ulong id;
    }
}

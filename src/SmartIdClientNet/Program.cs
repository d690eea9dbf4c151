/*
 * Registers code-page encodings, then runs SimpleTest followed by RemoteContextTest.
 */
using System.Text;
using SmartIdClient;

namespace SmartIdClientNet
{
    class Program
    {
        static void Main(string[] args)
        {
            /// legacy encoding support
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            
            SimpleTest.Run();
            RemoteContextTest.Run();
        }
    }
}

using Xunit;

namespace RendaNia.Tests
{
    public class SignatureVerifierTests : InstallerTest
    {
        [Fact]
        public void UnsignedPayloadIsRefused()
        {
            WritePayload("JalmeVia.exe");

            Assert.False(SignatureVerifier.IsTrustedWithThumbprint("JalmeVia.exe", "A36ED5A5A86CF71267EFCA4F81FDE1C4FF5BB980"));
            Assert.False(SignatureVerifier.IsTrustedAndPublishedBy("JalmeVia.exe", "WireGuard LLC"));
        }
    }
}

using System.IO;
using System.Text;
using SyraRo;
using Xunit;

namespace Security.Tests
{
    public class CmsTests
    {
        static readonly byte[] Content = Encoding.UTF8.GetBytes("signed content");
        static readonly TestCert Cert = TestCert.Make("CN=Cms Test");

        [Fact]
        public void VerifyDetached_ValidThenTamperedThenNoCms()
        {
            string sig = TempFiles.Write(Cert.SignCms(Content, false), ".p7s");
            string file = TempFiles.Write(Content);
            var vr = CMS.VerifyDetached(file, sig);
            Assert.True(vr.IsValid);
            Assert.Equal(Cert.Certificate, vr.Certificate);

            File.WriteAllText(file, "other content");
            vr = CMS.VerifyDetached(file, sig);
            Assert.False(vr.IsValid);
            Assert.NotNull(vr.FailureDescription);

            Assert.ThrowsAny<System.Exception>(() => CMS.VerifyDetached(file, file));
        }

        [Fact]
        public void VerifyAttached_ValidThenTamperedThenNoCms()
        {
            byte[] signedData = Cert.SignCms(Content, true);
            var vr = CMS.VerifyAttached(TempFiles.Write(signedData));
            Assert.True(vr.IsValid);
            Assert.Equal(Content, vr.Content);

            int at = IndexOf(signedData, Content);
            signedData[at] ^= 1;
            vr = CMS.VerifyAttached(TempFiles.Write(signedData));
            Assert.False(vr.IsValid);
            Assert.NotNull(vr.FailureDescription);

            vr = CMS.VerifyAttached(TempFiles.Write(Content));
            Assert.False(vr.IsValid);
            Assert.NotNull(vr.FailureDescription);
        }

        static int IndexOf(byte[] data, byte[] part)
        {
            for (int i = 0; i + part.Length <= data.Length; i++)
            {
                int j = 0;
                while (j < part.Length && data[i + j] == part[j]) j++;
                if (j == part.Length) return i;
            }
            return -1;
        }
    }
}

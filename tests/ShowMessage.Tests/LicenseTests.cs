/*
 * Checks IXRATIALicenseProvider, attached to LicensedComponent, by calling LicenseManager.Validate
 * and matching the start of each LicenseException message. The tests put a license file beside the
 * test module, at a debug path, or where the LicensePath value under the product's HKLM key
 * points, and expect the search, parsing, product id, signature and expiry rules to refuse in
 * turn. Steps calls the provider's inner steps directly. Dispose runs after each test and clears
 * the static debug path, the beside file and the registry key.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using QuateVex.IXRATIALicenseManager;
using Xunit;

namespace ShowMessage.Tests
{
    [LicenseProvider(typeof(IXRATIALicenseProvider))]
    public class LicensedComponent
    {
    }

    public class LicenseTests : IDisposable
    {
        private const string ProductKey = @"Software\ShowMessageTestsCompany\ShowMessageTests";
        /// <summary>
        /// The default file the tests expect the provider to look for: the module's full path plus
        /// .lic.
        /// </summary>
        private static readonly string Beside = typeof(LicensedComponent).Module.FullyQualifiedName + ".lic";
        /// <summary>
        /// The assembly Guid declared in Shell.cs; writing it as ProductId gets a file past the
        /// product check.
        /// </summary>
        private static readonly string Product = ((GuidAttribute)typeof(LicensedComponent).Assembly.GetCustomAttribute(typeof(GuidAttribute))).Value;

        public void Dispose()
        {
            // The field is static, so leaving it set would redirect the search in later tests.
            IXRATIALicenseProvider.dbglicfile = null;
            File.Delete(Beside);
            Registry.LocalMachine.DeleteSubKeyTree(ProductKey, false);
        }

        private static string Refusal()
        {
            return Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(LicensedComponent))).Message;
        }

        private static string LicenseFile(params string[] lines)
        {
            // Each call writes into a new temporary folder, so tests never overwrite one another's
            // files.
            string path = Path.Combine(Shell.TempFolder(), "ShowMessage.Tests.dll.lic");
            File.WriteAllLines(path, lines);
            return path;
        }

        private static void SetLicensePath(string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ProductKey))
            {
                key.SetValue("LicensePath", value);
            }
        }

        [Fact]
        public void WithoutALicenseFileNothingIsGranted()
        {
            Assert.StartsWith(string.Format("Could not find license file '{0}'.", Beside), Refusal());

            IXRATIALicenseProvider.dbglicfile = "/no/such/debug.lic";
            Assert.StartsWith("Could not find license file '/no/such/debug.lic' for debugging purpose.", Refusal());
        }

        [Fact]
        public void TheRegistryPathNamesTheFileOrItsFolder()
        {
            string file = LicenseFile("ProductId=" + Product, "LicenseKey: AAAA");
            SetLicensePath(file);
            // Naming either the file or its folder finds the file, since the refusal comes from
            // the signature check, which the made-up key fails.
            Assert.StartsWith("Could not verify license text.", Refusal());
            SetLicensePath(Path.GetDirectoryName(file));
            Assert.StartsWith("Could not verify license text.", Refusal());
            SetLicensePath("/no/such/folder");
            Assert.StartsWith("Could not find license file '/no/such/folder'; specified by registry entry.", Refusal());
        }

        [Fact]
        public void OnlyASignatureOfTheMakerPasses()
        {
            // A key that decodes from base64 but is not the maker's signature fails verification.
            string key = "LicenseKey: " + Convert.ToBase64String(new byte[256]);
            File.WriteAllLines(Beside, new[] { "ProductId=" + Product, "LicenseExpiryDate=never", key });
            Assert.StartsWith("Could not verify license text.", Refusal());

            File.WriteAllLines(Beside, new[] { "ProductId=" + Product, "LicenseExpiryDate=never" });
            Assert.StartsWith("Could not obtain a valid license.", Refusal());

            File.WriteAllLines(Beside, new[] { "ProductId=" + Product, "LicenseKey: not*base64" });
            Assert.StartsWith(string.Format("Problem reading from license file '{0}'.", Beside), Refusal());
        }

        [Fact]
        public void WithoutExceptionsTheProviderAnswersNull()
        {
            // With allowExceptions false, a refusal returns null instead of throwing.
            Assert.Null(new IXRATIALicenseProvider().GetLicense(LicenseManager.CurrentContext, typeof(LicensedComponent), null, false));
        }

        /// <summary>
        /// The steps behind the signature check.
        /// </summary>
        private class Steps : IXRATIALicenseProvider
        {
            public Hashtable Read(string path, out string license)
            {
                byte[] signature;
                Assert.Equal(0, readLicense2String(path, out license, out signature));
                // The parsed pairs are held in the provider's non-public props field, read here
                // through reflection.
                return (Hashtable)typeof(IXRATIALicenseProvider).GetField("props", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
            }

            public bool ProductId(string ids, Guid product)
            {
                string license;
                Read(LicenseFile("ProductId=" + ids), out license);
                return checkLicenseProductId(product);
            }

            public bool Expiry(params string[] lines)
            {
                string license;
                Read(LicenseFile(lines), out license);
                return checkLicenseExpiryDate();
            }
        }

        [Fact]
        public void LicenseFilesAreReadByTheirRules()
        {
            Steps steps = new Steps();
            string license;
            // A '=' line splits at its first '=' with spaces trimmed, so 'ProductId = a=b' gives
            // a=b; a !InternalUseOnly! line stores INTERNALUSEONLY as both key and value; the
            // license text joins every line but the key line without separators.
            Hashtable props = steps.Read(LicenseFile("ProductId = a=b", "LicenseType: !InternalUseOnly!", "LicenseKey: AAAA", "free text"), out license);
            Assert.Equal("a=b", props["ProductId"]);
            Assert.Equal("AAAA", props["LicenseKey"]);
            Assert.Equal(IXRATIALicenseProvider.INTERNALUSEONLY, props[IXRATIALicenseProvider.INTERNALUSEONLY]);
            Assert.Equal("ProductId = a=bLicenseType: !InternalUseOnly!free text", license);

            byte[] signature;
            Assert.Throws<LicenseException>(() => steps.readLicense2String(LicenseFile("ProductId=1", "ProductId=2"), out license, out signature));
        }

        [Fact]
        public void OneMatchingProductIdIsEnough()
        {
            Guid product = Guid.NewGuid();
            Steps steps = new Steps();
            // Ids are split at ';', entries that are empty or not Guids are skipped, and one match
            // passes.
            Assert.True(steps.ProductId("not-a-guid;;" + Guid.NewGuid() + ";" + product, product));
            Assert.StartsWith("ProductId does not match", Assert.Throws<LicenseException>(() => steps.ProductId("not-a-guid;" + Guid.NewGuid(), product)).Message);
        }

        [Fact]
        public void ExpiryDatesAreChecked()
        {
            Steps steps = new Steps();
            // Never means no expiry; a date a year ahead in invariant MM/dd/yyyy HH:mm form also
            // passes.
            Assert.True(steps.Expiry("LicenseExpiryDate=Never"));
            Assert.True(steps.Expiry("LicenseExpiryDate=" + DateTime.UtcNow.AddYears(1).ToString("MM/dd/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)));
            Assert.StartsWith("License has expired at '01/31/2020'.", Assert.Throws<LicenseException>(() => steps.Expiry("LicenseExpiryDate=01/31/2020")).Message);
            // 31/01/2020 cannot be read month first, so it is a reading failure rather than an
            // expiry.
            Assert.StartsWith("Problem verifying expiry date of license.", Assert.Throws<LicenseException>(() => steps.Expiry("LicenseExpiryDate=31/01/2020")).Message);
            Assert.StartsWith("License does not contain an expiry date.", Assert.Throws<LicenseException>(() => steps.Expiry("ProductId=x")).Message);
        }
    }
}

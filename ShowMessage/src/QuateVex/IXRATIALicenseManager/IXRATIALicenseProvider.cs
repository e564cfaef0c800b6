using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Timers;
using Microsoft.Win32;

namespace QuateVex.IXRATIALicenseManager {
	internal class IXRATIALicenseProvider : LicFileLicenseProvider	{
        /// <summary>
        /// prefix for the license key
        /// </summary>
        public const string LICPREFIX = "LicenseKey: ";
        /// <summary>
        /// expires in ... 
        /// </summary>
        public const string EXPIRES = "LicenseExpiryDate";
        /// <summary>
        /// never expires
        /// </summary>
        public const string EXPIRESNEVER = "never";
        /// <summary>
        /// id of product
        /// </summary>
        public const string PRODUCTID = "ProductId";
        /// <summary>
        /// maximum number of connections
        /// </summary>
        public const string MAXCLIENTS = "MaximumClientCount";
        /// <summary>
        /// unlimited number of connections
        /// </summary>
        public const string UNLIMITED = "Unlimited";
        /// <summary>
        /// license type
        /// </summary>
        public const string LICENSETYPE = "LicenseType";
        /// <summary>
        /// marker for licenses for internal use only
        /// </summary>
        public const string INTERNALUSEONLY = "!InternalUseOnly!";

		/// <summary>
		/// file extension
		/// </summary>
		private const string LICFILEEXTENSION = "lic";

        /// <summary>
        /// registry keys to stuff
        /// </summary>
        private const string REGLICENSEPATH = "Software";
        /// <summary>
        /// ... value for the registry key
        /// </summary>
        private const string REGLICENSEVALUE = "LicensePath";
		/// <summary>
		/// exception text
		/// </summary>
		private const string EXTEXT = "A valid license cannot be granted for the type " +
			"QuateVex.IXRATIALicenseManager.IXRATIALicenseProvider. Contact the manufacturer of the component for more information.";

		/// <summary>
        /// license's product id delimiter
        /// </summary>
        private const string PRODIDDELIM = ";";

        /// <summary>
        /// key strings delimiter
        /// </summary>
        private const string RSAKEYDELIM = "|";

		/// <summary>
		/// license file used while debugging
		/// </summary>
		internal static string dbglicfile;

        public static DateTime ConvertToDateTime(string value)
        {
            // ParseExact takes the field order from the format strings, so month comes first even
            // though the culture is en-GB. For example, "12/31/2030 23:59" is 31 Dec 2030 at
            // 23:59.
            IFormatProvider provider = new CultureInfo("en-GB", false);
            string[] formats = { "MM/dd/yyyy HH:mm", "MM/dd/yyyy" };

            // A value without a time part means midnight. DateTimeStyles.None leaves the Kind
            // unspecified, so the clock value is compared as it stands.
            return DateTime.ParseExact(value, formats, provider, DateTimeStyles.None);
        }

		/// <summary>
		/// let's get out of here...
		/// </summary>
		/// <param name="msg">exception message</param>
		protected void bailOut(string msg) {
			// When exceptions are not allowed, this returns quietly and each caller goes on to
			// return its own failure value. Code placed after a bailOut call must therefore still
			// be reachable.
			if (allowEx) {
				// get out of here					 
				throw new LicenseException(this.GetType(), this, String.Format("{0} {1}", msg, EXTEXT));
			}
		}

		/// <summary>
		/// Returns the key of the license - all public RSA keys joined by the key delimiter
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		protected override string GetKey(Type type) {
			string key = string.Empty;

			// The keys are joined in array order with '|' between them, for example "k1|k2|k3". An
			// empty array gives an empty string, and the checker then rejects it.
			foreach (string rsaKey in publicRSAKeys) {
				if (key != string.Empty) {
					key += RSAKEYDELIM;
				}
				key += rsaKey;
			}

			return key;
		}

		/// <summary>
		/// Returns a license for this product if it is valid.
		/// </summary>
		/// <param name="context">A license context.</param>
		/// <param name="type">The Type associated with the license.</param>
		/// <param name="instance">The instance of the component requesting the license. </param>
		/// <param name="allowExceptions">true to allow the provider to throw an exception; otherwise, false.</param>
		/// <returns>A valid IXRATIALicense if the file/licenses available; otherwise, an exception will be thrown.</returns>
		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
			License nwclicense = null;
			// The flag is kept in an instance field, so every later bailOut on this provider
			// follows the caller's setting for this call.
			allowEx = allowExceptions;

			if (context != null) {
				// if Runtime, we are being run as a user application; otherwise we are being designed (i.e. in VS .NET)
				if (context.UsageMode == LicenseUsageMode.Runtime) {
					// the key holds the delimited public keys
					string key = GetKey(type);
					if (key != null && IsKeyValid(key, type)) {
						// our own license
						nwclicense = new IXRATIALicense(props);
					} else {
						bailOut("Could not obtain a valid license.");
					}
				}
			}

			return nwclicense;
		}

		/// <summary>
		/// Read license filename from registry by using Microsoft supplied registry API
		/// 
		/// Format of Registry entries are:
		///    Registry key:	"Software\\COMPANY\\PRODUCT"
		///    Value:		    "LicensePath" = "FULLYQUALIFIELPATHTOLICENSEFILE"
		/// where COMPANY and PRODUCT are variables that contain values that refer to your specific company name and product
		/// </summary>
		/// <param name="modInfo">module data</param>
		/// <returns></returns>
		protected string getLicenseFilenameFromRegistry(ModuleInfo modInfo) {
			string filename = string.Empty;

			// The lookup is under HKEY_LOCAL_MACHINE\Software\<company>\<product>, using the
			// assembly's Company and Product attributes.
			string key = REGLICENSEPATH + "\\" + modInfo.vendor + "\\" + modInfo.product;
			RegistryKey productKey = Registry.LocalMachine;
			productKey = productKey.OpenSubKey(key, false);
			if (productKey != null) {
				object keyvalue = productKey.GetValue(REGLICENSEVALUE);
				if (keyvalue != null) {
					filename = keyvalue.ToString();
				}
            }
			return filename;
		}

		/// <summary>
		/// Find license filename and return if found
		/// 
		/// Directory (LicensePath) can be specified thru the DEVELOPMENT .lic path entry (Per Process)
		/// or thru the Registry key (a fairly static way of specified by an admin fo a machine (as a whole)
		/// </summary>
		/// <param name="modInfo">module data</param>
		/// <returns></returns>
		protected string getLicenseFilename(ModuleInfo modInfo) {
			// if we are debugging in .NET the license can be entered here
			if (dbglicfile != null) {
				// A debug file, once set, replaces both the search next to the module and the
				// registry lookup.
				if (File.Exists(dbglicfile)) {
					return dbglicfile;
				} else {
					bailOut(String.Format("Could not find license file '{0}' for debugging purpose.", dbglicfile));
					return string.Empty;
				}
			}

			string filename = string.Empty;
			string licensePath = string.Empty;

			// 1. 1st try - .lic file next to .exe/.dll
			filename = Path.Combine(modInfo.path, modInfo.name + "." + LICFILEEXTENSION);
			// A file next to the module wins over the registry entry. The module name keeps its
			// extension, so "Comp.dll" looks for "Comp.dll.lic".
			if (File.Exists(filename))
				return filename;

			// 2. 2nd try - Registry
			licensePath = getLicenseFilenameFromRegistry(modInfo);
			if (licensePath != string.Empty) {
				// 2.1 - Full path
				if (File.Exists(licensePath))  {
					return licensePath;
				}

				// 2.2 - Only SHARED PATH Provided
				filename = Path.Combine(licensePath, modInfo.name + "." + LICFILEEXTENSION);
				if (File.Exists(filename))
					return filename;
			}

			// didn't find it
			if (licensePath != string.Empty) {
				bailOut(String.Format("Could not find license file '{0}'; specified by registry entry.", licensePath));
			} else {
				bailOut(String.Format("Could not find license file '{0}'.", filename)); 
			}
			// An empty result makes the signature check fail, because the file is not found.
			return string.Empty;
		}

		/// <summary>
		/// Read software product's base name associated with requesting License Provider 
		/// using Assembly attributes associated with a given type.
		/// </summary>
		/// <param name="type">type of requestor</param>
		/// <param name="modInfo">base name</param>
		/// <returns>internal call parameter</returns>
		protected bool getModuleProperties(Type type, out ModuleInfo modInfo) {
			// The Guid, Title, Product and Company attributes are all required and are read in
			// that order. The first one missing stops the chain.
			bool propertiesValid = false;   // internal call parameter
			bool attributesMissing = false;

			ModuleInfo mInfo = new ModuleInfo();
			// The folder comes from the module's full path, which the search next to the module
			// depends on.
			mInfo.path = Path.GetDirectoryName(type.Module.FullyQualifiedName);
			mInfo.name = type.Module.Name;
			mInfo.guid = Guid.Empty;
			mInfo.title = string.Empty;
			mInfo.product = string.Empty;

			try {
				// Read VersionInfo assembly GuidId from Type parameter
				object[] guidAttributes = type.Assembly.GetCustomAttributes( typeof( GuidAttribute ), false );
				if( guidAttributes.Length > 0 ) {
					GuidAttribute guidAttribute = guidAttributes[ 0 ] as GuidAttribute;
					if( guidAttribute != null ) {
						// A malformed Guid attribute throws here and is handled by the catch
						// below.
						mInfo.guid = new Guid( guidAttribute.Value );
						propertiesValid = true;
					}
				}

				if( propertiesValid ) {
					propertiesValid = false;
					object[] titleAttributes = type.Assembly.GetCustomAttributes( typeof( AssemblyTitleAttribute ), false );
					if( titleAttributes.Length > 0 ) {
						AssemblyTitleAttribute titleAttribute = titleAttributes[ 0 ] as AssemblyTitleAttribute;
						if( titleAttribute != null ) {
							mInfo.title = titleAttribute.Title;
							propertiesValid = true;
						}
					}

					if( propertiesValid ) {
						propertiesValid = false;
						object[] productAttributes = type.Assembly.GetCustomAttributes( typeof( AssemblyProductAttribute ), false );
						if( productAttributes.Length > 0 ) {
							AssemblyProductAttribute productNameAttribute = productAttributes[ 0 ] as AssemblyProductAttribute;
							if( productNameAttribute != null ) {
								mInfo.product = productNameAttribute.Product;
								propertiesValid = true;
							}
						}

						if( propertiesValid ) {
							propertiesValid = false;
							object[] companyAttributes = type.Assembly.GetCustomAttributes( typeof( AssemblyCompanyAttribute ), false );
							if( companyAttributes.Length > 0 ) {
								AssemblyCompanyAttribute companyNameAttribute = companyAttributes[ 0 ] as AssemblyCompanyAttribute;
								if( companyNameAttribute != null ) {
									mInfo.vendor = companyNameAttribute.Company;
									propertiesValid = true;
								}
							}
						}
					}
				}

				if( !propertiesValid ) {
					attributesMissing = true;
				}
			} catch( Exception ) {
				// just say no to success
				propertiesValid = false;

				// Something is REALLY REALLY wrong, if we cannot read assembly attributes
				bailOut( "Could not get module attributes." );
			}

			// An exception is not counted as missing here, so with exceptions turned off the
			// method still returns false through propertiesValid.
			if( attributesMissing ) {
				bailOut( "Could not get module attributes." );
				modInfo = null;
				return false;
			}

			// output parameter of method
			modInfo = mInfo;
			// return value of method
			return propertiesValid;
		}

		private string licFilename = string.Empty;
		private Hashtable props = new Hashtable();
		private bool allowEx = true;

		#region RSA Keys
        // public keys used to verify license signatures
        private string[] publicRSAKeys = {
                                         "<RSAKeyValue>" +
                                         "<Modulus>wK0sPS0802sPfyr3zZRNEhb3/anDkP5VwD2JIV98Vcdi9fzKwaLGxSx7ySeolg9s+O9e1UYDf3+MKDMdWWfpObKN95C" + 
                                         "+q0ypYg79Qvda3dWiODRscFTINMDiygNFAzdKEfP1oChEt0ASWKv/84t/lbwEU5pdXaTnEI3t3Vz3EWNZvM6Pzm5gfKT6/KUAG" + 
                                         "E4JmbmLY/iGXtRveh5xDGoJWU+yqPQorgk+jKFLgez9sPiTKUUVElu7BJNXnsd/oOoi/zXLYaRd2KlgoFsDR8rNG6GDWnkLh9g" +
                                         "QuKOC79sl3UfJytUrlWmHpQneG+YSAsC92rOvs/GNidBxGN36HMobWbB7WoTJPEkw3I74Fnmqe/UL+Y5LQu6T3Ssb9WiP1NHdF" + 
                                         "f780L/midMkiKx2xjK8BjJakkVC3nZ0iMZtGKlJ2stwvsPvYPnBfQN03ABhycIgWawL2HsXDM+Mgv2aRCFaXZ38yWUJM6lDtALg" +
                                         "YNKqF20xm+u2WcB6CSomYy10WLlit0sM3otMI9VVqr5jIBFQvcwCN6QtJGF6vTlLxYRGMkOYgoG5blStUOtAcLLj9S9c/NTx/t" + 
                                         "IHz6SJZ9XIN+Q6ecS+jvsDgtSeRppanwM28FWG5QYwKPCdKGYARhwNWpJhQRCDQ0x8XQ4DYfn/9iaKfc/4JuLl1gc0kkVcOk2" +
                                         "wn2k=" +
                                         "</Modulus>" +
                                         "<Exponent>AQAB</Exponent>" +
                                         "</RSAKeyValue>",
                                         "<RSAKeyValue>" +
                                         "<Modulus>xvKO5DPdRg2cWsaVtcw73qtXgLh1La1MpffzhFZ1lDS59O+MQ8dd3TVFCvBxfjTdO/LsSXZgkEzW3VpMJi+J0EmrsPMOgmduw" +
                                         "3Kc4LYx4c+mcfpyxTzefxEya+6rwd1RRClw8/moQNm88wTWV25TQJALI0eS+/pCiOGFq0W3O0Z+i9wyC3ffnf9D8/5dqa/IdpR" + 
                                         "zmw5LNvcXS4oEU953zGEmgX/m6ZMxVfbZm+CRwJajZzA8jZIGHt0s2NsZ4e/IH7lNE3GTYodhJdP1FJRytKTROrw++rM4cuOmOaM" +
                                         "60MbZyIfi/Ih631DWOXA/pIjeyanTeEeW5YQAb+tH8kA6+/LUUZTdUE5nECyoqrOC/WEEhtFejPVBVgCi+CLymKnhCGKEcSUNaMgU" + 
                                         "xbCLJ/TG5gV9EbhP6pqMD3wG6JB3GhnRa3+y8bMP/QPdOSGW6SYaBNzJadQkVoBr2KuftGPoqs/2LYTEdGPrIs58u30PeW8KBU" + 
                                         "O4jlWl/rsLFdB7RA+UjYd8ZoeUiDLJkd+nNcmK0xpyfv9kFeOrKTJjeslS8kE5Jkf71rZShI+A7zBVlJjqG8CBR4Q4QBcVVZj6+" +
                                         "fBvUd6nO2v5w7VUw+sWK+YfgjgmT297wa7gPig13uSbV9byPN3vnD3R6hv7CAApRLnQluSKbo5YXPmbZWeX6asSn5E=" +
                                         "</Modulus>" +
                                         "<Exponent>AQAB</Exponent>" +
                                         "</RSAKeyValue>",
                                         "<RSAKeyValue><Modulus>7ddteSM6OtvgRqv4dZk9Tvan8OwnmlTmEQrHjyrOsJEzp064acPAqOghDKQdAeJdcZ9uK7j9g9zA/LuiiUZ" +
                                         "s/s8EXr5zIWAaqTOGTxvIoqubKDbpP2ry+JDW7HzyG+elV20tI57vMmm6lCK+SyKRcE7hCDT/moOD/IaVqbdLltkIFWlj/teYgOH8ccT40" +
                                         "0X3z/KFLB9uyLZmOyumEbzQfWy4vW4mdlwljfGYIJhT8zqVfI50+08IFzkSHHfQipEBY0dHuGNdf6fHY5glL59YAqfwByHJ/eeROyZi6sS" + 
                                         "H0R+6B46b+TtGjVsCJJSmXRCMiBO6qHr50MXGxopMERycLQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
                                         "<RSAKeyValue><Modulus>0gxWCj7+CnZhf9t1AOX0U97NsJhCkn2NRLpJnytv4X/xp1OA26+C5D4" + 
                                         "+QHR0/YiS04PQrIqAw+1GoyT9lJn3sb7H3i52JRivgcEuqHKB7jwUNRtycvv27WpOZHTN3Xr7ZExcX6uOj9OCKJ" + 
                                         "LQ732cHyG5gJSYBY61vGJm62MvUs0A3a4fO5A087//a8i5vq2BG8M9a0AE5z8BMAqf3UpA0ca+/CbZwRxBe7g092xB" + 
                                         "WJeb79WbiB3GPdJyC6nNMf7WsfmRIBn2ZYcW3e4YrTi8ZEAFgrp6cI2bTbYOFjUvKepZhzgX6Jf4UTaqmbmFHa+jrsT" + 
                                         "9w4wUT+XMYPUdtXWoDQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
                                         "<RSAKeyValue><Modulus>rvSdLapc1pMn05UWgg7XhroI+OJjIRmPjLDfsrRPbgHZIXI0kZPZ4qvLpxMv+gZYVrIU7stwHM7h5x3zXoN7" + 
                                         "ewAfQ8otyPKuPDu8f+quJRUeXwQBLW2xPHoaRQdMugD8pqN7SYgIpTUh887zUxyfUOqj2go9fE0+Nd6Mcqijnu2bU" + 
                                         "FOITOmQ4B88+7l/vQFB+pfL+/m2d5IcstBcxZzX1gJpthuEK1D/KMSsAo+3x7cZSr43a+LGzAb4UABI57wJaINkCE" + 
                                         "L377r5BOE2Qmryg73l8C2evbEgvR2o8eF/7bYRPdL5f7+9h3b/ui/D5VN/2BXCqdir1GZn4vuIDg3mGw==</Modulus>" +
                                         "<Exponent>AQAB</Exponent></RSAKeyValue>",
                                         "<RSAKeyValue><Modulus>1NPL74mC4oqlVoibt+QvTjeg2Hmm6EbuoieE7jHfMoAWK98rOflxeIMwIXaKDh3mdCBcPGwp733nAI" + 
                                         "zSm3upyG0YXpYf7oJn3pyvO/bgHN5Jn6z8voxKbqQvNChsHcMUIxFfiYP38GCVOw2RzpasyNgXQDf1XvfsHzdDrk1" + 
                                         "+aSD+nawtolwMS6CUmMyMaRuPQoGpuLKqhA35S2JVs6QglIMUcs6qU8NAj50JXavgr3K/juv7OLieze7K8v2IXlYT" + 
                                         "gvvt/wW6740Xz+G6lhg/vQx45x0FnaU8G5pXwxohTRe/F7OhKRveKfbxXdNZfBa+8u1phFFr3UzKTdNJKprMEw==</Modulus>" +
                                         "<Exponent>AQAB</Exponent></RSAKeyValue>",
                                         "<RSAKeyValue><Modulus>m0Gs38HoDG7i6ocgO42EdP7x3zgWO7kndU8hZLV4SXU6w2J9ZBzEl54Dad1sbJ1rU3MjV" + 
                                         "q1eJrY3UL7EDTw5TeIGbYKGXn+AWgudnYY0JrS+fWjPwQCqLYj86v+Y+CdipN2Lse/0Zl3KIRGaFxbeRDS0D97eT" + 
                                         "y1gLnOKoqfqxixqLYUYmtWglf27cf9pdY8W3V54h1T6SIIBDyOBdsacVxjff3D72TWD3CgYYgLxycjH5vHBY0ZkmA" + 
                                         "UfJlf1bLZR6st7cED+IoHVnkL9W8z+c9lUG4Lf1MK6/cBUxolH+wn84odHzRe5HTQiqTJaObv/2eJeA9L3dAX8uA0" + 
                                         "qS+So5w==" +
                                         "</Modulus>" +
                                         "<Exponent>AQAB</Exponent></RSAKeyValue>"
                                        };
        #endregion

		/// <summary>
		/// Verifies whether the key is valid for the given type by
		/// 
		/// 1. reading the license file
		/// 2. verifying the license against the public RSA key
		/// </summary>
		/// <param name="key"></param>
		/// <param name="type"></param>
		/// <returns></returns>
		protected override bool IsKeyValid(string key, Type type)	{
			// With no type there are no assembly attributes to read, so no license can be granted.
			if (type == null)
				return false;

			// 1. get the relevant infos of the module
			ModuleInfo mInfo;
            if (!getModuleProperties(type, out mInfo)) {
				return false;
			}
			
			// 2. verify [license against public key] -- to prevent spoofing (emulation)
            if (checkLicenseAgainstPublicRSAKey(getLicenseFilename(mInfo), key) != 0) {
                return false;
            }
			
			// 3. verify license-productId against real productId
            if (!checkLicenseProductId(mInfo.guid)) {
                return false;
            }
			
			 // 4. check expiry date
 			if (!checkLicenseExpiryDate()) {
				return false;
			}

			// succeeded if this is reached
			return true;
		}

		/// <summary>
		/// Checks whether the product id in the license matches with this product's guid
		/// </summary>
		/// <param name="mguid"></param>
		/// <returns></returns>
		protected bool checkLicenseProductId(Guid mguid) {
			bool checkout = false;

            // Get Product Id(s) from License Collection
            string productId = props[PRODUCTID] as string;
            if (productId != null) {
                // The field may list several ids separated by ';', for example "guidA;guidB". One
                // match is enough.
                string[] pids = productId.Split(PRODIDDELIM.ToCharArray());
                // Loop through each Product Id in the array
                foreach (string pid in pids) {
                    // Reset on each pass so that an earlier id that failed to parse leaves nothing
                    // behind. Empty entries from ";;" are skipped.
                    checkout = false;
                    if (pid != null && pid != string.Empty) {
                        // Make Guid(s) from Product Id(s) in the license
                        try {
                            // Create GUID from current product Id
                            Guid proGuid = new Guid(pid);

                            // Check current product Id with this products id
                            checkout = (mguid == proGuid);

                            // If we have found a matching product id, we are done
                            if (checkout) {
                                break;
                            }
                        } catch (Exception) {
                            // ignore product ids that are not valid guids
                        }
                    }
                }
            }
			if (!checkout){
				bailOut("ProductId does not match the real products identifier.");
			}
			return checkout;
		}

		/// <summary>
		/// Checks license expiration dates
		/// </summary>
		/// <returns></returns>
		protected bool checkLicenseExpiryDate() {
			bool checkout = false;
            
            string expiryDate = props[EXPIRES] as string;
            if (expiryDate != null) {
                // Special case for never
                if (expiryDate.Equals(EXPIRESNEVER, StringComparison.CurrentCultureIgnoreCase)) {
                    checkout = true;
                } else {
                    try {
                        // A license reading "12/31/2030" stays valid only until 00:00 UTC at the
                        // start of that day.
                        DateTime dte = ConvertToDateTime(expiryDate);
                        // Expiry Dates are stored in the licenseCollection in Universal Time
                        // Convert current time to UniversalTime
                        DateTime currTime = DateTime.Now.ToUniversalTime();
                        // Check if the expiry date is later or equal to the current time
                        checkout = (dte.CompareTo(currTime) >= 0);
                    }
                    catch (FormatException) {
                        // invalid date format
                        bailOut("Problem verifying expiry date of license.");
                        checkout = false;
                    }
                }
				if (!checkout){
					bailOut(String.Format("License has expired at '{0}'.", expiryDate));
				}
            } else {
                // A missing expiry field is a failure, not an open-ended license.
                bailOut("License does not contain an expiry date.");
            }
			return checkout;
		}

		/// <summary>
		/// Checks license key(s) against the public RSA key
		/// </summary>
		/// <param name="licFilename">filename of license file</param>
		/// <param name="key">token delimited license string</param>
		/// <returns>0..succeed; -1..fail</returns>
		public int checkLicenseAgainstPublicRSAKey(string licFilename, string key) {
			byte[] licenseArr = null;
			byte[] signArr = null;
			// The value starts as nonzero, so it stays a failure unless some key verifies. Callers
			// treat any nonzero value as failure.
			int verified = 1;

			// parameter checking
			if (key == null || key.Length == 0) {
				return -1;
			}
			if (-1 == readLicense2byteArray(licFilename, out licenseArr, out signArr) || 
				licenseArr == null || licenseArr.Length == 0 || 
				signArr == null || signArr.Length == 0) {
				return -1;
			}

            // Split key into subkeys
            string[] keys = (key as string).Split(RSAKEYDELIM.ToCharArray());

			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();

			foreach (string subKey in keys) {
				// Populate keyInfo
				rsa.FromXmlString(subKey);

				// check the license data against the signature
				if (rsa.VerifyData(licenseArr, "SHA1", signArr)) {
					verified = 0;
					break;
				}
			}

			if (verified != 0) {
				bailOut("Could not verify license text.");
			}

			// return verification code
			return verified;
		}

        /* ==============================================================================
         * licence file methods
         */

		/// <summary>
		/// reads the license file into a byte array
		/// </summary>
		/// <param name="licFilename">filename</param>
		/// <param name="license">text of license part of license file</param>
		/// <param name="signature">binary blob of signature</param>
		/// <returns>success: 0 / fail: -1</returns>
		public int readLicense2byteArray(string licFilename, out byte[] license, out byte[] signature) {
			string tmpstr;

			if (readLicense2String(licFilename, out tmpstr, out signature) == 0) {
				// transform to byte array
				license = string2byteArray(tmpstr);

				return 0;
			} else {
				license = null;
				signature = null;

				return -1;
			}
		}

		/// <summary>
		/// reads the license file into a string
		/// </summary>
		/// <param name="licFilename">filename</param>
		/// <param name="license">text of license part of license file</param>
		/// <param name="signature">binary blob of signature</param>
		/// <returns></returns>
		public int readLicense2String(string licFilename, out string license, out byte[] signature) {
			StreamReader licenseFile;
			int result = -1; // init with fail
			licenseFile = null;
			string currentLine = string.Empty;

			license = string.Empty;
			signature = null;

			if (!File.Exists(licFilename)) {
				bailOut(String.Format("Could not find license file '{0}'.", licFilename));
				return result;
			}

			try {
				char[] split = { ':', '=' };
				licenseFile = File.OpenText(licFilename);

				// Props is replaced on each read, so the product id and expiry checks always see
				// the fields of the file read last.
				props = new Hashtable();

				while ((currentLine = licenseFile.ReadLine()) != null) {
					// check whether it's an 'key=value'-pair or whatever
					if (currentLine.Contains(split[0].ToString() ?? "") || currentLine.Contains(split[1].ToString() ?? "")) {
						// The limit of 2 splits only at the first ':' or '='. So "ProductId=x=y"
						// gives the key "ProductId" and the value "x=y".
						string[] keyvalue = currentLine.Split(split, 2);
						// Hashtable.Add throws on a repeated key, so a file that names a field
						// twice fails as a read error. The signature line also contains ':', so it
						// lands in props as well, under the key "LicenseKey".
						props.Add(keyvalue[0].Trim(), keyvalue[1].Trim());
					}

					if (currentLine.StartsWith(LICPREFIX)) {
						string text = string.Copy(currentLine);
						text = text.Remove(0, LICPREFIX.Length);

						// The text after the prefix must be plain Base64. A bad character makes
						// FromBase64String throw, and the catch below treats that as an unreadable
						// file.
						signature = decodeBase64(text);
					} else {
						// The signed text is every line except the signature line, joined with no
						// line breaks. The signer must sign exactly that. For example, lines "A=1"
						// and "B=2" are checked as the bytes of "A=1B=2".
						license += currentLine;
					}
				}

				result = 0;

				// read Internal Flags
				if (license.IndexOf(INTERNALUSEONLY, StringComparison.InvariantCultureIgnoreCase) >= 0) {
					// Add normally hidden parameter to license collection
					props[INTERNALUSEONLY] = INTERNALUSEONLY;
				}
			} catch {
				bailOut(String.Format("Problem reading from license file '{0}'.", licFilename));
				result = -1;
			} finally {
				if (licenseFile != null)
					licenseFile.Close();
			}
			return result;
		}


        /* ==============================================================================
		 * Base64 - RFC4648
         */

		/// <summary>
		/// converts a string into its UTF-8 bytes
		/// </summary>
		/// <param name="s">string</param>
		/// <returns></returns>
		public byte[] string2byteArray(string s) {
			return Encoding.UTF8.GetBytes(s);
		}

		/// <summary>
		/// Decodes a base64 string into a byte array
		/// </summary>
		/// <param name="s">base64-encoded string</param>
		/// <returns>decoded array</returns>
		protected byte[] decodeBase64(string s) {
			return System.Convert.FromBase64String(s);
		}
    }

    /// <summary>
    /// Module information
    /// </summary>
    class ModuleInfo
    {
        /// <summary>
        /// Gets or sets the vendor.
        /// </summary>
        /// <value>The vendor.</value>
        public string vendor
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>The path.</value>
        public string path
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string name
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>The title.</value>
        public string title
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the product.
        /// </summary>
        /// <value>The product.</value>
        public string product
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the GUID.
        /// </summary>
        /// <value>The GUID.</value>
        public Guid guid
        {
            get;
            set;
        }
    }
}

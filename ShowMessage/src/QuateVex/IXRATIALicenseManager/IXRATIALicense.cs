using System.Collections;
using System.ComponentModel;

namespace QuateVex.IXRATIALicenseManager {
	/// <summary>
	/// The license that IXRATIALicenseProvider grants, made from the license file's fields
	/// </summary>
	internal class IXRATIALicense : License {
		private Hashtable props;

		public IXRATIALicense(Hashtable props) {
			this.props = props;
		}

		/// <summary>
		/// the license file's key field
		/// </summary>
		public override string LicenseKey {
			get { return props == null ? null : props[IXRATIALicenseProvider.LICPREFIX.TrimEnd(':', ' ')] as string; }
		}

		public override void Dispose() {
			props = null;
		}
	}
}

using System;
using QuateVex.IXRATIALicenseManager;
using System.Linq;
using System.Security.Principal;

namespace MILEVO
{
	/// <summary>
	/// Flags for moving files
	/// </summary>
	[FlagsAttribute()]
	public enum MOVEFILE
	{
		/// <summary>
		/// None
		/// </summary>
		None = 0,
		/// <summary>
		/// If the file already exists, the function overwrites the current contents, even if the existing file is marked as read only.
		/// </summary>
		REPLACE_EXISTING = 0x00000001,
		/// <summary>
		/// If the file is to be moved to a different volume, the function simulates the move by using the CopyFile and DeleteFile functions.
		/// </summary>
		COPY_ALLOWED = 0x00000002,
		/// <summary>
		/// The system does not move the file until the operating system is restarted. The system moves the file immediately after AUTOCHK is executed,
		/// but before creating any paging files. Consequently, this parameter enables the function to delete paging files from previous startups.
		/// This value can only be used if the process is in the context of a user who belongs to the administrators group or the LocalSystem account.
		/// </summary>
		DELAY_UNTIL_REBOOT = 0x00000004,
		/// <summary>
		/// The function does not return until the file has actually been moved on the disk.
		/// 
		/// Setting this value guarantees that a move performed as a copy and delete
		/// operation is flushed to disk before the function returns.
		/// The flush occurs at the end of the copy operation.
		/// 
		/// This value has no effect if MOVEFILE_DELAY_UNTIL_REBOOT is set.
		/// </summary>
		WRITE_THROUGH = 0x00000008,
		/// <summary>
		/// Reserved.
		/// </summary>
		CREATE_HARDLINK = 0x00000010,
		/// <summary>
		/// Reserved.
		/// </summary>
		FAIL_IF_NOT_TRACKABLE = 0x00000020
	}
	/// <summary>
	/// Result of a product uninstall
	/// </summary>
	public enum UninstallDisposition : uint
	{
		/// <summary>
		/// The installation disposition of the product is unknown.
		/// </summary>
		Unknown,
		/// <summary>
		/// Product was uninstalled.
		/// </summary>
		Uninstalled,
		/// <summary>
		/// Files are in use, reboot is required to uninstall product.
		/// </summary>
		StillInUse,
		/// <summary>
		/// The product was already uninstalled.
		/// </summary>
		AlreadyUninstalled,
		/// <summary>
		/// Product uninstall is pending reboot.
		/// </summary>
		DeletePending,
		/// <summary>
		/// Product is referenced by another application.
		/// </summary>
		HasInstallReference,
		/// <summary>
		/// There are no products with matching installation reference.
		/// </summary>
		ReferenceNotFound
	}
}

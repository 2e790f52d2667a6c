using System;
using System.Linq;

namespace SPMExporter
{
    /// <summary>
    /// Exposed to COM, so the order of members defines the interface layout. Inserting, removing or
    /// reordering members breaks clients built against this order.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public interface IKeychainManagerDLL
    {
        /// <summary>
        /// Initializes the export plugin.
        /// </summary>
        /// <param name="args">An array of additional arguments.</param>
        void Init(string[] args);

        /// <summary>
        /// Sets the ID of a service which is going to be used to synchronize data with.
        /// </summary>
        /// <param name="serviceId">The ID of the service.</param>
        /// <returns>Returns SPMEXP.RES_OK if the service could be set.</returns>
        int SetService(int serviceId);

        /// <summary>
        /// Gets the ID of the currently selected service.
        /// </summary>
        /// <returns>Returns the ID of the currently selected service.</returns>
        int GetServiceId();

        /// <summary>
        /// Cancels the current operation.
        /// </summary>
        void Cancel();

        /// <summary>
        /// Gets the name of the currently selected service.
        /// </summary>
        /// <returns>Returns the name of the currently selected service.</returns>
        IntPtr GetServicename();

        /// <summary>
        /// Gets the display-name of the currently selected service.
        /// </summary>
        /// <returns>Returns the display-name of the currently selected service.</returns>
        IntPtr GetServiceDisplayName();

        /// <summary>
        /// Uploads the keychain to the selected synchronization service.
        /// </summary>
        /// <param name="file">The name of the keychain to upload.</param>
        /// <returns>Returns SPMEXP.RES_OK if the keychain could be uploaded to the service.</returns>
        int UploadFile(IntPtr file);

        /// <summary>
        /// Downloads the keychainfrom the selected synchronization service.
        /// <param name="file">The name of the keychain to download.</param>
        /// <returns>Returns SPMEXP.RES_OK if the keychain could be downloaded from the service.</returns>
        /// </summary>
        int DownloadFile(IntPtr file);

        /// <summary>
        /// Gets the alphabetically sorted list of keychains from the selected synchronization service.
        /// </summary>
        /// <returns>Returns the list of keychains from the service as Json encoded array of strings (e.g. ["keychain1", "keychain2"]). Returns NULL if some error occurred.</returns>
        IntPtr GetList();

        /// <summary>
        /// Tells the export plugin to update the list of keychains which is stored internally.
        /// </summary>
        /// <returns>Returns the updated list of keychains from the service as Json encoded array of strings (e.g. ["keychain1", "keychain2"]). Returns NULL if some error occurred.</returns>
        IntPtr UpdateList();

        /// <summary>
        /// Merges the data in the keychain-header with the data in the synchronization service.
        /// </summary>
        /// <param name="name">The name of the keychain to merge</param>
        /// <returns>Returns SPMEXP.RES_OK if the keychain-header was successfully merged.</returns>
        int MergeKeychainHeader(IntPtr name);

        /// <summary>
        /// Merges the data in the keychain-entries with the data in the synchronization service.
        /// </summary>
        /// <param name="name">The name of the keychain to merge</param>
        /// <param name="jsonDeletedEntries">Json encoded array of integer with the IDs of entries that were recently deleted from the keychain.</param>
        /// <returns>Returns SPMEXP.RES_OK if the entries of the keychain were successfully merged.</returns>
        int MergeKeychainEntries(IntPtr name, IntPtr jsonDeletedEntries);

        /// <summary>
        /// Merges the attachments with the data in the synchronization service.
        /// </summary>
        /// <param name="name">The name of the keychain to merge</param>
        /// <param name="jsonDeletedEntries">Json encoded array of integer with the IDs of entries that were recently deleted from the keychain.</param>
        /// <param name="jsonAttachmentEntries">Json encoded array of strings with the IDs of entries in the form "&lt;entryid&gt;.&lt;attachmentid&gt;".</param>
        /// <returns>Returns SPMEXP.RES_OK if the attachments of the keychain were successfully merged.</returns>
        int MergeKeychainAttachments(IntPtr name, IntPtr jsonDeletedEntries, IntPtr jsonAttachmentEntries);

        /// <summary>
        /// The method is called after an entry has been saved to a keychain, so the plugin can make some things (e.g. copy a file
        /// to synchronize it afterwards).
        /// </summary>
        void OnEntrySaved(IntPtr filepath);

        /// <summary>
        /// Tells the export plugin that a keychain was deleted from the local device and that the keychain has to be deleted
        /// from the selected syncing device as well.
        /// </summary>
        /// <param name="name">The name of the keychain to delete.</param>
        int DeleteKeychain(IntPtr name, int bDeleteAlsoFromCloud);


        /// <summary>
		/// Gets info about the last error.
		/// </summary>
		IntPtr GetLastErrorInfo();

        /// <summary>
	    /// Gets the result code from the last export plugin operation.
	    /// </summary>
	    /// <returns>Returns the result code from the last export plugin operation.</returns>
	    int GetLastResultCode();


    }
}

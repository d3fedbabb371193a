/*
 * Records a download of a SharePoint list item or document and then sends the client on to that
 * item. Query-string values pick the web and list through csId, the item through itemId, pid or
 * Id, and optionally a file name and an action. OnLoad runs DetectErrors and then ForwardToItem.
 * The properties they read resolve the web, list, item and linked-file data under elevated
 * privileges and cache them in the double-underscore fields. ForwardToItem writes RegisterDownload
 * rows to the database configured in a settings list. It copies the database totals into the
 * item's DownloadItemTracking field, or adds one locally if that fails, then redirects to a file
 * link, the document URL or the display form.
 */
#region Namespaces
using System;
using System.Linq;
using System.Net.Mime;
using System.Data;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using System.Data.SqlClient;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
#endregion
namespace Microsoft.MSIT.DownloadTracking
{
    /// <summary>
    /// Application page that counts and forwards downloads. Its state lives in per-request cache
    /// fields, and each one is filled on first use by its property.
    /// </summary>
    public class Download : LayoutsPageBase
    {
        #region Constants
        /// <summary>
        /// List title used by MyList when csId yields no list GUID; the first list in the web with
        /// this title, compared case-insensitively, is taken.
        /// </summary>
        private const string FallbackListName = "PKS Podcasts";
        /// <summary>
        /// Title of the list in MyWeb whose Key/Value items hold the "connectionString" entry read
        /// by DbConnectionString.
        /// </summary>
        private const string ConfigListName = "Content Rating Store Configuration Settings";
        /// <summary>
        /// Column title used for the tracking field when it has to be created, and returned by
        /// FieldName when the item or list cannot be resolved.
        /// </summary>
        private const string DefaultFieldName = "Download Count";
        #endregion
        #region Private Members
        /// <summary>
        /// Transfer mode stored with each RegisterDownload row. The first non-blank value wins, in
        /// the order action, mode, xfermode, TransferMode, and it falls back to "download". For
        /// example ?mode=%20stream%20 with no action gives "stream".
        /// </summary>
        private string Action
        {
            get
            {
                string action;
                // Each parameter is decoded and trimmed; a value that is blank after trimming
                // falls through to the next parameter name.
                if (Request.QueryString["action"] != null)
                {
                    action = HttpUtility.UrlDecode(Request.QueryString["action"]);
                    if (!string.IsNullOrEmpty(action))
                        action = action.Trim();
                    if (!string.IsNullOrEmpty(action))
                        return action;
                }
                if (Request.QueryString["mode"] != null)
                {
                    action = HttpUtility.UrlDecode(Request.QueryString["mode"]);
                    if (!string.IsNullOrEmpty(action))
                        action = action.Trim();
                    if (!string.IsNullOrEmpty(action))
                        return action;
                }
                if (Request.QueryString["xfermode"] != null)
                {
                    action = HttpUtility.UrlDecode(Request.QueryString["xfermode"]);
                    if (!string.IsNullOrEmpty(action))
                        action = action.Trim();
                    if (!string.IsNullOrEmpty(action))
                        return action;
                }
                if (Request.QueryString["TransferMode"] != null)
                {
                    action = HttpUtility.UrlDecode(Request.QueryString["TransferMode"]);
                    if (!string.IsNullOrEmpty(action))
                        action = action.Trim();
                    if (!string.IsNullOrEmpty(action))
                        return action;
                }
                return "download";
            }
        }
        /// <summary>
        /// Name of the linked file the client asked for, taken from FileName and then File, decoded
        /// and trimmed; returns an empty string when neither gives a non-blank value.
        /// </summary>
        private string FileName
        {
            get
            {
                string fileName;
                if (Request.QueryString["FileName"] != null)
                {
                    fileName = HttpUtility.UrlDecode(Request.QueryString["FileName"]);
                    if (!string.IsNullOrEmpty(fileName))
                        fileName = fileName.Trim();
                    if (!string.IsNullOrEmpty(fileName))
                        return fileName;
                }
                if (Request.QueryString["File"] != null)
                {
                    fileName = HttpUtility.UrlDecode(Request.QueryString["File"]);
                    if (!string.IsNullOrEmpty(fileName))
                        fileName = fileName.Trim();
                    if (!string.IsNullOrEmpty(fileName))
                        return fileName;
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// Picks the LfsFile to serve. It returns null when the item is not a linked-file item or
        /// its list is missing or empty. With no requested name it returns the primary file, and
        /// otherwise the first file whose trimmed name matches case-insensitively. DetectErrors
        /// treats null as an error for linked-file items.
        /// </summary>
        private LfsFile RequestedFile
        {
            get
            {
                if (!IsLfsItem)
                    return null;
                if (FileList == null)
                    return null;
                if (FileList.Count < 1)
                    return null;
                string fileName = FileName;
                if (string.IsNullOrEmpty(fileName))
                {
                    return FileList.PrimaryFile;
                }
                else
                {
                    foreach (LfsFile file in FileList)
                    {
                        if (string.IsNullOrEmpty(file.FileName))
                            continue;
                        // The stored name is trimmed in place on the list entry, so later reads of
                        // RequestedFile.FileName, such as in ForwardToItem, get the trimmed form.
                        file.FileName = file.FileName.Trim();
                        if (string.Equals(fileName, file.FileName, StringComparison.InvariantCultureIgnoreCase))
                            return file;
                    }
                    // A requested name that matches nothing yields null rather than the primary
                    // file.
                    return null;
                }
            }
        }
        /// <summary>
        /// Null means not yet decided; true or false is cached once the field scan has run to
        /// completion.
        /// </summary>
        private bool? __isLfsItem = null;
        /// <summary>
        /// True when the item has a field of type FilesUpload whose value text contains "files" in
        /// any letter case. If MyItem is null or the scan throws, nothing is cached and false is
        /// returned, so the check runs again on the next access.
        /// </summary>
        private bool IsLfsItem
        {
            get
            {
                //if this has already been determined, stop now and return the value.
                if (__isLfsItem == null)
                {
                    // A missing item is not cached here, since MyItem itself is re-resolved on
                    // each call while it stays null.
                    if (MyItem == null)
                        return false;
                    else
                    {
                        try
                        {
                            //this allows this code to run in elevated permissions in cases where the person does not have access
                            //to the target item, but does have access to this application page.
                            SPSecurity.RunWithElevatedPrivileges(delegate()
                            {
                                //find a field of type "FilesUpload" - thus determining this is an LFS item.
                                foreach (SPField f in MyItem.Fields)
                                {
                                    // Type names are compared case-insensitively; only the first
                                    // FilesUpload field that carries data decides the result.
                                    if (string.Equals(f.TypeAsString, "FilesUpload", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        //Only apply this rule if there actually is data in the field.
                                        if (MyItem[f.Id] != null && MyItem[f.Id].ToString().ToLower().Contains("files"))
                                        {
                                            __isLfsItem = true;
                                            return;
                                        }
                                    }
                                }

                                //otherwise, this is not a linked file item, so set the value accordingly.
                                __isLfsItem = false;
                            });
                        }
                        catch { }
                    }
                }

                //This might just be a list item, or it might not even be possible to access, we don't know - return false if we don't know.
                return __isLfsItem ?? false;
            }
        }
        /// <summary>
        /// Parsed linked-file data for the item, cached only once an LfsFileList has been built.
        /// </summary>
        private LfsFileList __fileList = null;
        /// <summary>
        /// Builds the LfsFileList from the same FilesUpload field that IsLfsItem found, by passing
        /// the field's text to the LfsFileList constructor. It returns null for non-linked items,
        /// when the field value is null, or when the elevated block throws.
        /// </summary>
        private LfsFileList FileList
        {
            get
            {
                if (IsLfsItem == false)
                    return null;
                if (__fileList != null)
                    return __fileList;
                try
                {
                    //this allows this code to run in elevated permissions in cases where the person does not have access
                    //to the target item, but does have access to this application page.
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        // The scan repeats IsLfsItem's test, because the field has to be found
                        // again to read its value.
                        SPField target = null;
                        //find a field of type "FilesUpload" - thus determining this is an LFS item.
                        foreach (SPField f in MyItem.Fields)
                        {
                            if (string.Equals(f.TypeAsString, "FilesUpload", StringComparison.InvariantCultureIgnoreCase))
                            {
                                //Only apply this rule if there actually is data in the field.
                                if (MyItem[f.Id] != null && MyItem[f.Id].ToString().ToLower().Contains("files"))
                                {
                                    target = f;
                                    break;
                                }
                            }
                        }

                        //this should not happen since the IsLfs property will be false in this case, 
                        //but things might change between checking that property and this property, so
                        //to be safe we should check that target is not null.
                        if (target == null)
                        {
                        }
                        else
                        {
                            //since we know the item is a Linked File Storage item and there is only one file field
                            //(see the IsLfsItem property), we can read the LFS data from this field.

                            //and we have it's name - we can get the value (if it actually exists).
                            if (MyItem[target.Id] == null)
                            {
                                // Returning from the delegate leaves __fileList null, so the
                                // property returns null and tries again on the next access.
                                return;
                            }

                            //we will still fail if we don't have permissions to the database behind the
                            //linked file store - but there's nothing to be done in that case.
                            __fileList = new LfsFileList(MyItem[target.Id].ToString());
                        }
                    });
                }
                catch { }
                //done
                return __fileList;
            }
        }
        /// <summary>
        /// Cached total download count; null until read from the tracking field, and reset by the
        /// setter.
        /// </summary>
        private int? __totalDownloads = null;
        /// <summary>
        /// The getter parses the tracking field's text through DownloadTrackingFieldValue and
        /// returns 0 when the item, web or field name is missing, or when parsing throws. The
        /// setter writes a fresh field value holding the new total and the current unique count,
        /// then saves the item.
        /// </summary>
        protected int TotalDownloads
        {
            get
            {
                //if this has already been determined just return the cached value.
                if (__totalDownloads != null)
                    return __totalDownloads.Value;

                //able to determine this?
                if (MyItem == null)
                    return 0;
                // FieldName may create the tracking column on its first access, so it is checked
                // only after the item and web are known.
                if (MyWeb == null)
                    return 0;
                if (string.IsNullOrEmpty(FieldName))
                    return 0;

                //compute the value...
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    try
                    {
                        // An item with no value in the tracking field counts as 0 downloads, and
                        // that 0 is cached.
                        if (MyItem[FieldName] == null)
                            __totalDownloads = 0;
                        else
                        {
                            DownloadTrackingFieldValue value = new DownloadTrackingFieldValue(MyItem[FieldName].ToString());
                            __totalDownloads = value.TotalDownloads;
                        }
                    }
                    catch
                    {
                    }
                });

                //are we done now?
                if (__totalDownloads != null)
                    return __totalDownloads.Value;
                // Reached when reading the field threw, so nothing was cached and the next access
                // retries.
                return 0;
            }
            // Setting this replaces the whole tracking field value. The unique count is read
            // through TotalUniqueDownloads first, so both counts survive the write.
            set
            {
                //don't cache or use the cached value - then we would be returning an invalid result.
                __totalDownloads = null;
                //able to set this?
                if (MyItem == null)
                    return;
                if (MyWeb == null)
                    return;
                if (string.IsNullOrEmpty(FieldName))
                    return;

                // Turned on before the elevated block and turned off in its finally, so it stays
                // on only for the duration of the item update.
                MyWeb.AllowUnsafeUpdates = true;
                //try to set the value
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    try
                    {
                        //we're doing a save/update (along with a data migration if necessary) - so do it all quickly.
                        DownloadTrackingFieldValue fieldValue = new DownloadTrackingFieldValue();
                        fieldValue.TotalDownloads = value;
                        // This read may itself parse the tracking field when the unique count is
                        // not cached yet.
                        fieldValue.TotalUniqueDownloads = TotalUniqueDownloads;
                        MyItem[FieldName] = fieldValue.ToString();
                        // Saves the item immediately, so each assignment to this property is one
                        // item update.
                        MyItem.Update();
                    }
                    catch { }
                    finally
                    {
                        MyWeb.AllowUnsafeUpdates = false;
                    }
                });
            }
        }
        /// <summary>
        /// Cached unique download count; null until read from the tracking field, and reset by the
        /// setter.
        /// </summary>
        private int? __totalUniqueDownloads = null;
        /// <summary>
        /// Mirrors TotalDownloads for the unique count, using the same tracking field; a missing
        /// value reads as 0, and a failed read returns 0 without caching.
        /// </summary>
        protected int TotalUniqueDownloads
        {
            get
            {
                //if this has already been determined just return the cached value.
                if (__totalUniqueDownloads != null)
                    return __totalUniqueDownloads.Value;

                //able to determine this?
                if (MyItem == null)
                    return 0;
                // Unlike TotalDownloads, the getter does not test MyWeb, since reading needs only
                // the item and the field name.
                if (string.IsNullOrEmpty(FieldName))
                    return 0;

                //compute the value...
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    try
                    {
                        if (MyItem[FieldName] == null)
                            __totalUniqueDownloads = 0;
                        else
                        {
                            DownloadTrackingFieldValue value = new DownloadTrackingFieldValue(MyItem[FieldName].ToString());
                            __totalUniqueDownloads = value.TotalUniqueDownloads;
                        }
                    }
                    catch
                    {
                    }
                });

                //are we done now?
                if (__totalUniqueDownloads != null)
                    return __totalUniqueDownloads.Value;
                return 0;
            }
            // The setter clears the cache first, so the next get parses the value just written to
            // the item.
            set
            {
                //don't cache or use the cached value - then we would be returning an invalid result.
                __totalUniqueDownloads = null;
                //able to set this?
                if (MyItem == null)
                    return;
                if (MyWeb == null)
                    return;
                if (string.IsNullOrEmpty(FieldName))
                    return;

                //try to set the value
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // Here the flag is raised inside the elevated block, and the finally below
                    // lowers it again.
                    MyWeb.AllowUnsafeUpdates = true;
                    try
                    {
                        //we're doing a save/update (along with a data migration if necessary) - so do it all quickly.
                        DownloadTrackingFieldValue fieldValue = new DownloadTrackingFieldValue();
                        // The current total is read first, so writing the unique count keeps the
                        // stored total unchanged.
                        fieldValue.TotalDownloads = TotalDownloads;
                        fieldValue.TotalUniqueDownloads = value;
                        MyItem[FieldName] = fieldValue.ToString();
                        // Each setter saves the item separately; UpdateDownloadCount sets both
                        // counts, which gives two updates.
                        MyItem.Update();
                    }
                    catch { }
                    finally
                    {
                        MyWeb.AllowUnsafeUpdates = false;
                    }
                });
            }
        }
        /// <summary>
        /// Cached login name of the current user.
        /// </summary>
        private string __userId = null;
        protected string UserId
        {
            get
            {
                if (__userId != null)
                    return __userId;
                else
                {
                    __userId = SPContext.Current.Web.CurrentUser.LoginName;
                    return __userId;
                }
            }
        }
        /// <summary>
        /// Cached connection string. A failed lookup leaves it null, so the search runs again on
        /// every access.
        /// </summary>
        private string __dbConnectionString = null;
        /// <summary>
        /// Finds the list titled ConfigListName in MyWeb and returns the Value of the item whose
        /// Key equals "connectionString", ignoring case. Returns "" when the web, list, fields or
        /// entry are missing. Callers test for an empty result before opening a connection.
        /// </summary>
        protected string DbConnectionString
        {
            get
            {
                if (__dbConnectionString != null)
                    return __dbConnectionString;
                else if (MyWeb == null)
                    return "";
                else
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        SPList configList = null;
                        // List titles are compared case-insensitively, and the first match is
                        // used.
                        foreach (SPList list in MyWeb.Lists)
                        {
                            if (!string.Equals(list.Title, ConfigListName, StringComparison.InvariantCultureIgnoreCase))
                                continue;
                            System.Diagnostics.Debug.WriteLine("Found Config List: " + list.ID.ToString());
                            configList = list;
                            break;
                        }
                        if (configList == null)
                        {
                            System.Diagnostics.Debug.WriteLine("Unable to find configuration list: " + ConfigListName);
                            __dbConnectionString = null;
                        }
                        else if (configList.Items.Count < 1)
                        {
                            System.Diagnostics.Debug.WriteLine("Configuration List is empty!");
                            __dbConnectionString = null;
                        }
                        else
                        {
                            // Items are checked in list order. The first item lacking a Key or
                            // Value field ends the search with no result, even if a later item
                            // holds the entry.
                            foreach (SPListItem item in configList.Items)
                            {
                                if (!item.Fields.ContainsField("Key"))
                                {
                                    System.Diagnostics.Debug.WriteLine("Items in configuration list do not have a 'Key' field.");
                                    __dbConnectionString = null;
                                    return;
                                }
                                if (!item.Fields.ContainsField("Value"))
                                {
                                    System.Diagnostics.Debug.WriteLine("Items in configuration list do not have a 'Value' field.");
                                    __dbConnectionString = null;
                                    return;
                                }
                                if (string.Equals(item["Key"].ToString(), "connectionString", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    __dbConnectionString = item["Value"].ToString();
                                    System.Diagnostics.Debug.WriteLine("DbConnectionString Found!");
                                    return;
                                }
                            }
                            // Reached only when every item had both fields but none had the
                            // "connectionString" key.
                            __dbConnectionString = null;
                            System.Diagnostics.Debug.WriteLine("Unable to find connection string.");
                        }
                    });
                    if (__dbConnectionString == null)
                        return "";
                    else
                        return __dbConnectionString;
                }
            }
        }
        /// <summary>
        /// Chooses between streaming the file in this response and redirecting to it. It always
        /// returns false, so ForwardToItem takes its redirect branches.
        /// </summary>
        protected bool AvoidRedirects
        {
            get
            {
                //Streaming isn't working as expected
                return false;
            }
        }
        /// <summary>
        /// True only when the Inline parameter parses with bool.TryParse as true, in any case; a
        /// missing or unparsable value gives false. It sets the inline flag of Content-Disposition
        /// when a file is streamed.
        /// </summary>
        protected bool Inline
        {
            get
            {
                bool inline = false;
                if (!string.IsNullOrEmpty(Request.QueryString["Inline"]))
                {
                    bool.TryParse(HttpUtility.UrlDecode(Request.QueryString["Inline"]), out inline);
                }
                return inline;
            }
        }
        protected string PageTitle
        {
            get
            {
                return "Download";
            }
        }
        /// <summary>
        /// Decoded csId parameter, or "" when absent. MyWeb and MyList read it as
        /// "webGuid@listGuid", and MyList also accepts a bare list GUID.
        /// </summary>
        protected string CsId
        {
            get
            {
                if (string.IsNullOrEmpty(Request.QueryString["csId"]))
                    return "";
                else
                    return HttpUtility.UrlDecode(Request.QueryString["csId"]);
            }
        }
        /// <summary>
        /// Item ID from itemId, then pid, then Id, taking the first that parses as an int. For
        /// example ?itemId=abc&amp;pid=7 gives 7, because the unparsable itemId falls through.
        /// Returns -1 when none parse, which MyItem treats as no item.
        /// </summary>
        protected int ItemId
        {
            get
            {
                //we need an int value...
                int value;

                //do we have a Store Item Id?
                if (!string.IsNullOrEmpty(Request.QueryString["itemId"]))
                {
                    //try to get an int value.
                    value = 0;
                    if (int.TryParse(HttpUtility.UrlDecode(Request.QueryString["itemId"]), out value))
                        return value;
                }

                //Do we have a podcast Id?
                if (!string.IsNullOrEmpty(Request.QueryString["pid"]))
                {
                    //try to get an int value.
                    value = 0;
                    if (int.TryParse(HttpUtility.UrlDecode(Request.QueryString["pid"]), out value))
                        return value;
                }

                //Do we have just any Id?
                if (!string.IsNullOrEmpty(Request.QueryString["Id"]))
                {
                    //try to get an int value.
                    value = 0;
                    if (int.TryParse(HttpUtility.UrlDecode(Request.QueryString["Id"]), out value))
                        return value;
                }

                //otherwise, return -1 as an invalid ID.
                return -1;
            }
        }
        /// <summary>
        /// Cached list; a failed lookup leaves it null, so the lookup runs again on each access.
        /// </summary>
        private SPList __list = null;
        /// <summary>
        /// Resolves the target list in MyWeb. For csId "A@B" it uses GUID B; for a csId without "@"
        /// it parses the whole value as a list GUID. When no GUID results, the first list titled
        /// FallbackListName is used. Any failure yields null.
        /// </summary>
        protected SPList MyList
        {
            get
            {
                if (__list != null)
                    return __list;

                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    Guid id = Guid.Empty;
                    string csId = CsId;
                    if (!string.IsNullOrEmpty(csId))
                    {
                        if (csId.Contains("@"))
                        {
                            //This is how we get the Guid from the "csId" for a list...
                            string[] split = csId.Split('@');
                            if (split != null)
                            {
                                // A csId such as "A@" splits into two parts with an empty second
                                // part; the Guid constructor throws on it, and the catch leaves id
                                // empty so the fallback list is used.
                                if (split.Length >= 2)
                                {
                                    try
                                    {
                                        id = new Guid(split[1]);
                                    }
                                    catch
                                    { }
                                }
                            }
                        }
                        else
                        {
                            //try to interpret this as some sort of direct guid.
                            try
                            {
                                // The whole csId is parsed; a value that is not a GUID leaves id
                                // empty and falls back to the list found by title.
                                id = new Guid(CsId);
                            }
                            catch
                            { }
                        }
                    }

                    //Is the web even there?
                    if (MyWeb != null)
                    {
                        //If we didn't determine an ID...
                        if (id == Guid.Empty)
                        {
                            //Take the first podcast list in the web.
                            foreach (SPList list in MyWeb.Lists)
                            {
                                // With no list GUID, the first list whose title matches
                                // FallbackListName case-insensitively is taken; if none matches,
                                // the result is null.
                                if (!string.Equals(list.Title, FallbackListName, StringComparison.InvariantCultureIgnoreCase))
                                    continue;
                                __list = list;
                                return;
                            }
                        }
                        else
                        {
                            //try to get the object
                            try
                            {
                                // The indexer throws for an unknown GUID, and the catch turns that
                                // into a null list.
                                __list = MyWeb.Lists[id];
                                //this is likely unnecessary but encouraged.
                                return;
                            }
                            catch
                            { }
                        }
                    }

                    // Every path that found a list has already returned from the delegate, so this
                    // runs only when no list was found.
                    __list = null;
                });

                return __list;
            }
        }
        /// <summary>
        /// Cached web; null results are not cached.
        /// </summary>
        private SPWeb __web = null;
        /// <summary>
        /// Resolves the web from the part of csId before "@". Without a usable GUID it takes the
        /// context web. With one it takes the context web if the IDs match, and otherwise the
        /// site's web with that GUID. For example "W@L" where W is the current web's ID returns the
        /// context web without opening another.
        /// </summary>
        protected SPWeb MyWeb
        {
            get
            {
                if (__web != null)
                    return __web;

                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    Guid id = Guid.Empty;
                    string csId = CsId;
                    if (!string.IsNullOrEmpty(csId))
                    {
                        if (csId.Contains("@"))
                        {
                            //This is how we get the Guid from the "csId"
                            string[] split = csId.Split('@');
                            if (split != null)
                            {
                                // Split always returns at least one element, so split[0] is the
                                // whole csId when it has no "@", though this branch runs only when
                                // "@" is present.
                                if (split.Length >= 1)
                                {
                                    try
                                    {
                                        id = new Guid(split[0]);
                                    }
                                    catch
                                    { }
                                }
                            }
                        }
                    }

                    //id will only be empty if we do not have or we couldn't  
                    //parse the csId.
                    if (id == Guid.Empty)
                    {
                        //if we can, get the current SPWeb
                        try
                        {
                            // A csId without "@" or with an unparsable web part lands here, so the
                            // page falls back to the web it was requested in.
                            __web = SPControl.GetContextWeb(Context);
                            //We shouldn't have to do this... but it's better than having
                            //garbage data hanging around after accidental computations.
                            return;
                        }
                        catch
                        { }
                    }
                    else
                    {
                        //try to get the web...
                        //first check - maybe it's the current web...
                        try
                        {
                            SPWeb web = SPControl.GetContextWeb(Context);
                            if (web.ID == id)
                            {
                                __web = web;
                                return;
                            }
                        }
                        catch { }

                        //ok, last check, maybe it's the parent web...
                        try
                        {
                            // AllWebs throws for a GUID not in the current site collection; the
                            // catch then leaves __web null, and DetectErrors reports the web as
                            // missing.
                            __web = SPControl.GetContextSite(Context).AllWebs[id];
                            //this is likely unnecessary but encouraged.
                            return;
                        }
                        catch
                        { }
                    }
                    __web = null;
                });

                return __web;
            }
        }
        /// <summary>
        /// Cached list item; null is not cached.
        /// </summary>
        private SPListItem __item = null;
        /// <summary>
        /// Finds the item whose ID equals ItemId by walking every item in MyList. It returns null
        /// when the web or list is missing, the ID is -1, no item matches, or enumeration throws.
        /// </summary>
        protected SPListItem MyItem
        {
            get
            {
                if (__item != null)
                    return __item;
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    int id = ItemId;
                    //try the simple method
                    try
                    {
                        // MyWeb is tested even though only MyList is searched, because MyList
                        // gives null whenever MyWeb is null.
                        if (MyWeb == null || MyList == null || id == -1)
                        {
                            __item = null;
                            return;
                        }
                        foreach (SPListItem item in MyList.Items)
                        {
                            if (item.ID == id)
                            {
                                __item = item;
                                return;
                            }
                        }
                    }
                    catch { }
                    __item = null;
                });

                return __item;
            }
        }
        /// <summary>
        /// Cached tracking column title. An empty string is cached when creating the column failed,
        /// which turns the download counters into no-ops.
        /// </summary>
        private string __fieldName = null;
        /// <summary>
        /// Returns the title of the first list field whose type is DownloadItemTracking. If there
        /// is none, it adds such a field titled DefaultFieldName, puts it on the default view and
        /// returns that title. It returns DefaultFieldName without scanning when the item or list
        /// is missing, and null if the elevated block throws.
        /// </summary>
        private string FieldName
        {
            get
            {
                // These checks come before the cache, so a missing item or list never triggers the
                // field scan or creation.
                if (MyItem == null)
                    return DefaultFieldName;
                if (MyList == null)
                    return DefaultFieldName;
                if (__fieldName != null)
                    return __fieldName;

                try
                {
                    System.Diagnostics.Debug.WriteLine("Entering FieldName property.");
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        System.Diagnostics.Debug.WriteLine("Looking for field.");
                        foreach (SPField field in MyList.Fields)
                        {
                            if (string.Equals(field.TypeAsString, "DownloadItemTracking", StringComparison.InvariantCultureIgnoreCase))
                            {
                                System.Diagnostics.Debug.WriteLine("Field Found: " + field.Title);
                                __fieldName = field.Title;
                                return;
                            }
                        }
                        System.Diagnostics.Debug.WriteLine("Download Tracking Field does not exist, creating it...");
                        MyWeb.AllowUnsafeUpdates = true;
                        try
                        {
                            // The field is created with type name DownloadItemTracking, so later
                            // requests find it in the scan above instead of creating another.
                            SPField field = new SPField(MyList.Fields, "DownloadItemTracking", DefaultFieldName);
                            MyList.Fields.Add(field);
                            MyList.Update();
                            System.Diagnostics.Debug.WriteLine("Field Created.");
                            SPView view = MyList.DefaultView;
                            // The view is changed only when it lacks the column, so running this
                            // again does not add a duplicate view field.
                            if (!view.ViewFields.Exists(DefaultFieldName))
                            {
                                view.ViewFields.Add(MyList.Fields[DefaultFieldName]);
                                view.Update();
                            }
                            System.Diagnostics.Debug.WriteLine("Default view modified.");
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine("Failed to add download tracking coulumn: " + ex.ToString());
                            // Caching "" makes the TotalDownloads and TotalUniqueDownloads getters
                            // and setters return early for the rest of this request.
                            __fieldName = "";
                            return;
                        }
                        finally
                        {
                            MyWeb.AllowUnsafeUpdates = false;
                        }
                        // Set only after creation succeeded, because the catch above returns
                        // before this line.
                        __fieldName = DefaultFieldName;
                    });
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("FieldName property threw an exception: " + ex.ToString());
                }
                finally
                {
                    System.Diagnostics.Debug.WriteLine("Leaving fieldname property.");
                }
                return __fieldName;
            }
        }
        /// <summary>
        /// Cached document for the item; null is not cached.
        /// </summary>
        private SPFile __file = null;
        /// <summary>
        /// Returns the item's SPFile when it has one. Otherwise, in a list whose type is exactly
        /// SPDocumentLibrary, it searches the library's folders for a file whose item ID matches.
        /// It returns null for ordinary list items, which makes ForwardToItem fall through to the
        /// display form.
        /// </summary>
        protected SPFile MyFile
        {
            get
            {
                //don't do computations twice.
                if (__file != null)
                    return __file;

                //neither are valid without this is the case.                    
                if (MyItem == null)
                    return null;

                //see (http://www.sharepointmagazine.net/technical/administration/file-vs-item-objects-in-microsoft-sharepoint-2010)
                //as well as (http://www.ssw.com.au/ssw/standards/rules/rulestodosharepointmetadata.aspx)
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    if (MyItem.File != null)
                    {
                        __file = MyItem.File;
                    }
                    //if this has no url to a file (is this even possible?)
                    else if (MyWeb == null)
                    {
                        __file = null;
                    }
                    //if the web no longer exists - this also (shouldn't be) possible.
                    else if (MyList == null)
                    {
                        __file = null;
                    }
                    //if the list contains nothing but documents, they are indexed by file.
                    else if (MyList.GetType() != typeof(SPDocumentLibrary))
                    {
                        __file = null;
                    }
                    else
                    {
                        //get our document library for the item.
                        SPDocumentLibrary library = MyList as SPDocumentLibrary;
                        __file = FindFile(library.RootFolder, MyItem.ID);
                    }
                });

                //return the result
                return __file;
            }
        }
        /// <summary>
        /// Refreshes both counts in the item's tracking field from the database, keyed by web, list
        /// and item ID without a file name. If anything fails, including a missing connection
        /// string, the finally adds one to the stored total instead. Only the total is incremented;
        /// the unique count is left as it was.
        /// </summary>
        private void UpdateDownloadCount()
        {
            //we don't want the exceptions below to manipulate DB integrity
            //so for safety, just write it up as failing.
            bool dbSuccess = false;

            //if this fails we don't want the client to recognize it...
            try
            {
                //get a database connection string
                string constr = DbConnectionString;
                //check that it's valid.
                if (string.IsNullOrEmpty(constr))
                {
                    System.Diagnostics.Debug.WriteLine("Unable to retrieve database connection string.");
                    return;
                }

                // The same key format as the item-level RegisterDownload row that ForwardToItem
                // writes just before this call, so the totals include that row.
                string itemId = CreateID(MyWeb.ID, MyList.ID, MyItem.ID, "");
                //store data in 'Value' column of database, populate total download properly.
                if (string.IsNullOrEmpty(itemId))
                    return;

                // The length check only logs a message; the identifier is sent unchanged.
                if (itemId.Length > 500)
                    System.Diagnostics.Debug.WriteLine("Database item identifier for 'ItemUrl' parameter is more than 500 characters, possible loss of data or precision may occur.");

                //try to make the net round trip
                try
                {
                    SqlConnection connection = new SqlConnection(constr);

                    //get the total download count.
                    SqlCommand command = new SqlCommand("Downloads_GetAll", connection);
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.Parameters.Add("@ItemUrl", System.Data.SqlDbType.VarChar).Value = itemId;
                    connection.Open();
                    // The setter writes the tracking field and saves the item straight away; a
                    // null scalar converts to 0.
                    TotalDownloads = Convert.ToInt32(command.ExecuteScalar());

                    //get the unique download count.
                    command.CommandText = "Downloads_GetUnique";
                    // Assigned after the total, so the field write here carries both database
                    // values.
                    TotalUniqueDownloads = Convert.ToInt32(command.ExecuteScalar());

                    command.Dispose();
                    connection.Close();
                    connection.Dispose();

                    dbSuccess = true;
                }
                catch (Exception ex)
                {
                    dbSuccess = false;
                    System.Diagnostics.Debug.WriteLine("Download Tracking Database Exception Occured: " + ex.ToString());
                }
            }
            catch { }
            finally
            {
                //if this, in any way, fails, just use the cached value locally.
                if (!dbSuccess)
                {
                    // Expands to reading TotalDownloads, adding one and writing it back, so a
                    // value of 12 stored in the field becomes 13 and the unique count is kept.
                    TotalDownloads++;
                    System.Diagnostics.Debug.WriteLine("Notice: Attempting to Increment Total Downloads by 1 without the usage of the database.");
                }
            }
        }
        /// <summary>
        /// Adds one RegisterDownload row made of the user, an item key built by CreateID, and the
        /// lower-cased trimmed action. It returns without writing when the connection string, key
        /// or user is empty. Database errors are only logged.
        /// </summary>
        private void WriteEntryToDatabase(Guid webId, Guid listId, int itemId, string filename, string userId, string action)
        {
            //get a database connection string
            string constr = DbConnectionString;
            //check that it's valid.
            if (string.IsNullOrEmpty(constr))
            {
                System.Diagnostics.Debug.WriteLine("Unable to retrieve database connection string.");
                return;
            }

            //ensure lowercased values.
            if (!string.IsNullOrEmpty(action))
                action = action.ToLower().Trim();

            //generate the three values that must be stored.
            string itemUrl = CreateID(webId, listId, itemId, filename);
            // CreateID always returns at least the three joined IDs, so this guard does not stop a
            // normal call.
            if (string.IsNullOrEmpty(itemUrl))
                return;
            if (string.IsNullOrEmpty(userId))
                return;

            // Both length checks only log a message; the values are passed through unchanged.
            if (itemUrl.Length > 500)
                System.Diagnostics.Debug.WriteLine("Database item identifier for 'ItemUrl' parameter is more than 500 characters, possible loss of data or precision may occur.");
            if (userId.Length > 20)
                System.Diagnostics.Debug.WriteLine("Database user identifier for 'UserId' parameter is more than 20 characters, possible loss of data or precision may occur.");
            //try to make the net round trip
            try
            {
                SqlConnection connection = new SqlConnection(constr);

                //try to create the item for the first time.
                SqlCommand command = new SqlCommand("RegisterDownload", connection);
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.Parameters.Add("@UserId", System.Data.SqlDbType.VarChar).Value = userId;
                command.Parameters.Add("@ItemUrl", System.Data.SqlDbType.VarChar).Value = itemUrl;
                command.Parameters.Add("@TransferMode", System.Data.SqlDbType.VarChar).Value = action;
                connection.Open();
                command.ExecuteNonQuery();
                command.Dispose();
                connection.Close();
                connection.Dispose();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Download Tracking Database Exception Occured: " + ex.ToString());
            }
        }
        private string CreateID(Guid webId, Guid listId, int itemId, string filename)
        {
            //if we got a file name...
            if (!string.IsNullOrEmpty(filename))
            {
                //trim...
                filename = filename.Trim();
                //but wait, there's more!  Check this again!
                if (!string.IsNullOrEmpty(filename))
                    //sometimes you get the whole path - ignore it.
                    filename = DetermineFileName(filename);
            }

            //don't add blank strings.
            if (string.IsNullOrEmpty(filename))
                return this.EncodeParameters(webId.ToString(), listId.ToString(), itemId.ToString());

            return this.EncodeParameters(webId.ToString(), listId.ToString(), itemId.ToString(), filename);
        }
        private string EncodeParameters(params string[] input)
        {
            //look, we either have a param or we don't...
            if (input == null)
                return "";
            // An empty or null list gives "", which the database writers treat as no key.
            if (input.Length < 1)
                return "";

            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < input.Length; i++)
            {
                if (i != 0)
                    builder.Append("@");
                //escape slashes
                if (input[i].Contains('\\'))
                    input[i] = input[i].Replace("\\", "\\\\");
                //escape delimiters
                if (input[i].Contains('@'))
                    input[i] = input[i].Replace("@", "\\@");

                builder.Append(input[i]);
            }
            return builder.ToString();
        }
        /// <summary>
        /// Depth-first search from folder, checking the folder's own files by list item ID before
        /// recursing into each subfolder in order. Returns the first match or null.
        /// </summary>
        private SPFile FindFile(SPFolder folder, int fileId)
        {
            SPFile returnValue = null;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                //search this folder for the file.
                foreach (SPFile file in folder.Files)
                {
                    if (file.Item.ID == fileId)
                    {
                        returnValue = file;
                        return;
                    }
                }

                //if this is not the File, move to the next folder.
                foreach (SPFolder subFolder in folder.SubFolders)
                {
                    // Each recursive call starts its own elevated block, and the first non-null
                    // result stops the loop and is passed back up.
                    SPFile temp = FindFile(subFolder, fileId);
                    if (temp != null)
                    {
                        returnValue = temp;
                        return;
                    }
                }
            });
            return returnValue;
        }
        /// <summary>
        /// Sends a file from a server file-system path through Response.WriteFile, after clearing
        /// the response and setting Content-Disposition, Content-Length and Content-Type.
        /// Exceptions are logged and the response is left as it is at that point.
        /// </summary>
        private void StreamFile(string fileLocation)
        {
            System.Diagnostics.Debug.WriteLine("Entering StreamFile(string fileLocation)");
            try
            {
                // The header file name is the last path segment without any query text.
                string fileName = DetermineFileName(fileLocation);
                System.Diagnostics.Debug.WriteLine("Using FileName: " + fileName);

                Response.Clear();
                Response.ClearHeaders();
                Response.ClearContent();
                //NEW! Using Actual .NET objects so that it's actually useful!
                ContentDisposition contentDisposition = new ContentDisposition();
                contentDisposition.Inline = this.Inline;
                contentDisposition.FileName = fileName;
                Response.AddHeader("Content-Disposition", contentDisposition.ToString());
                // The size stays -1 when FileInfo fails, and no Content-Length header is sent
                // unless the size is above 0, so an empty file also goes without one.
                long size = -1;
                try
                {
                    System.IO.FileInfo info = new System.IO.FileInfo(fileLocation);
                    size = info.Length;
                }
                catch
                {
                }
                if (size > 0)
                    Response.AddHeader("Content-Length", size.ToString());
                // A default ContentType is application/octet-stream; only its name parameter is
                // set here.
                ContentType contentType = new ContentType();
                contentType.Name = fileName;
                Response.ContentType = contentType.ToString();
                Response.WriteFile(fileLocation);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("StreamFile threw an exception: " + ex.ToString());
            }
            finally
            {
                System.Diagnostics.Debug.WriteLine("Leaving StreamFile.");
            }
        }
        /// <summary>
        /// Copies a stream into the response in chunks of up to 512 KB, starting from the stream's
        /// current position. It then closes the stream and ends the response, so no page output
        /// follows.
        /// </summary>
        private void StreamFile(System.IO.Stream InputStream, string fileName)
        {
            //Gotta wrap it up in app permissions...
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                System.Diagnostics.Debug.WriteLine("Entering StreamFile(Stream InputStream, string fileName)");
                // The parameter is replaced by its last path segment, so a server-relative URL
                // such as "/lib/a.pdf" gives "a.pdf" in the headers.
                fileName = DetermineFileName(fileName);
                System.Diagnostics.Debug.WriteLine("Using FileName: " + fileName);

                Response.Clear();
                Response.ClearHeaders();
                Response.ClearContent();
                //NEW! Using Actual .NET objects so that it's actually useful!
                ContentDisposition contentDisposition = new ContentDisposition();
                contentDisposition.Inline = this.Inline;
                contentDisposition.FileName = fileName;
                Response.AddHeader("Content-Disposition", contentDisposition.ToString());
                // Content-Length is the full stream length, even if the stream does not start at
                // position 0.
                Response.AddHeader("Content-Length", InputStream.Length.ToString());
                ContentType contentType = new ContentType();
                contentType.Name = fileName;
                Response.ContentType = contentType.ToString();
                // Despite its name, this counts bytes already consumed: it starts at the current
                // position and grows by each read until it reaches the total.
                int remaining = (int)InputStream.Position;
                int total = (int)InputStream.Length;
                //512 KB, I feel comfortable with that...
                int chunkSize = 1024 * 512;
                byte[] buffer = new byte[chunkSize];

                int chunks = 0;
                try
                {
                    System.Diagnostics.Debug.WriteLine("Sending File...");
                    while (remaining < total)
                    {
                        // The chunk size shrinks for the last piece. For 1,200,000 bytes from
                        // position 0 the reads are 524,288, then 524,288, then 151,424, giving
                        // three chunks.
                        int bytesToRead = total - remaining;
                        if (chunkSize > bytesToRead)
                            chunkSize = bytesToRead;

                        int bytesRead = InputStream.Read(buffer, 0, chunkSize);
                        // A read that returns no data ends the loop early, so a stream shorter
                        // than its reported length does not loop forever.
                        if (bytesRead <= 0)
                            break;
                        Response.OutputStream.Write(buffer, 0, bytesRead);

                        //shift the ball forward.
                        remaining += bytesRead;
                        chunks++;
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("There was an issue streaming the file from: \"" + fileName + "\" (\"" + Request.Url.ToString() + "\") file was reported to be " + total.ToString() + " bytes long but the stream reader was only able to read " + remaining.ToString() + " bytes.  Exception Info: " + ex.ToString());
                }
                finally
                {
                    System.Diagnostics.Debug.WriteLine("Total Chunks Sent: " + chunks.ToString());
                    // The finally runs after both full and failed copies, so the stream is closed
                    // and the response ended in every case.
                    InputStream.Close();
                    InputStream.Dispose();

                    Response.OutputStream.Flush();
                    Response.Flush();
                    Response.End();
                }
            });
        }
        /// <summary>
        /// Reduces a path or URL to its final segment and strips anything from the first "?".
        /// Forward slashes are treated like backslashes. Null and blank input come back as given,
        /// after trimming. For example "C:/x/song.mp3?v=2" gives "song.mp3".
        /// </summary>
        private string DetermineFileName(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            path = path.Trim();
            if (string.IsNullOrEmpty(path))
                return path;

            path = path.Replace("/", "\\");

            int index = path.LastIndexOf("\\");
            if (index >= 0)
            {
                // A path ending in a separator, such as "dir/", has no file name and gives "".
                if (index + 1 >= path.Length)
                    return "";
                path = path.Substring(index + 1);
            }
            index = path.IndexOf("?");
            if (index >= 0)
            {
                // A segment made only of query text, such as "?a=1", gives "".
                if (index == 0)
                    return "";
                path = path.Substring(0, index);
            }
            return path;
        }
        /// <summary>
        /// True once MyItem resolves; reading it can trigger the web, list and item lookups.
        /// </summary>
        protected bool ItemExists
        {
            get
            {
                return MyItem != null;
            }
        }
        /// <summary>
        /// A null or empty message clears the label and sets status 200. Any other message is shown
        /// in lblError and also placed in a 500 status line, with the text appended after "500
        /// General Error: ".
        /// </summary>
        private void SetError(string Error)
        {
            if (string.IsNullOrEmpty(Error))
            {
                lblError.Text = "";
                Response.Status = "200 OK";
                Response.StatusCode = 200;
            }
            else
            {
                System.Diagnostics.Debug.WriteLine("Error Detected: " + Error);
                lblError.Text = "Error: " + Error;
                Response.Status = "500 General Error: " + Error;
                Response.StatusCode = 500;
            }
        }
        /// <summary>
        /// Resets the status to 200, then checks in order the web, the list, the item, and for
        /// linked-file items the requested file. It stops at the first failure with a message and
        /// returns true; OnLoad only forwards when this returns false.
        /// </summary>
        protected bool DetectErrors()
        {
            SetError(null);
            //check for a blank web
            if (MyWeb == null)
            {
                // MyList returns null whenever MyWeb is null, so a missing web is reported with
                // the combined web/list message.
                if (MyList == null)
                {
                    SetError("The Web Id/List Id provided via the query string parameter 'CsId' is incorrect or does not exist.");
                    return true;
                }
                SetError("The Web Id provided via the query string parameter 'CsId' is incorrect or points to a web that does not exist.");
                return true;
            }
            //we know the web exists...
            if (MyList == null)
            {
                SetError("The List Id provided via the query string parameter 'CsId' is incorrect or points to a list that does not exist.");
                return true;
            }
            //we know the web and list exists...
            if (!ItemExists)
            {
                SetError("The Item Id provided via the query string parameter 'ItemId' is incorrect or points to an item that does not exist.");
                return true;
            }
            //so we know the web, list, and item are all OK...
            //though, let's not forget about LFS!
            if (IsLfsItem && RequestedFile == null)
            {
                // The file name is HTML-encoded before it goes into the label and status text.
                SetError("The File \"" + HttpUtility.HtmlEncode(FileName) + "\" does not exist at this location.");
                return true;
            }

            //otherwise, we'll assume everything is fine because we don't know any better.
            return false;
        }
        /// <summary>
        /// Records the download and sends the client on. Linked-file items redirect to the
        /// requested file's ClientLink. Documents redirect to their server-relative URL. Other
        /// items redirect to the list's display form with ID and, when known, a Source of the
        /// referrer. It expects DetectErrors to have passed, since it uses MyWeb, MyList and MyItem
        /// without null checks.
        /// </summary>
        protected void ForwardToItem()
        {
            System.Diagnostics.Debug.WriteLine("Entering ForwardToItem()");

            //The one advantage of LFS is you can download from them by URL without using client
            //integration to open the file, so we can take advantage of that here.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // The item-level row is written first, with no file name, so the totals fetched by
                // UpdateDownloadCount include this download.
                WriteEntryToDatabase(MyWeb.ID, MyList.ID, MyItem.ID, "", UserId, Action);

                //get totals for info purposes.
                int total = TotalDownloads;

                //update total downloads and total unique downloads.
                UpdateDownloadCount();

                if (IsLfsItem)
                {
                    System.Diagnostics.Debug.WriteLine("Item is LFS");
                    // Linked-file items also get a second row keyed with the requested file name,
                    // so per-file downloads can be counted apart from the item total.
                    WriteEntryToDatabase(MyWeb.ID, MyList.ID, MyItem.ID, RequestedFile.FileName, UserId, Action);

                    // AvoidRedirects is false, so this condition holds and linked-file items are
                    // always redirected to their ClientLink.
                    if (!RequestedFile.IsInLocalFileStore || !AvoidRedirects)
                    {
                        // The one-argument Response.Redirect ends the response, so the document
                        // and display-form branches below are not reached for linked-file items.
                        Response.Redirect(RequestedFile.ClientLink);
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine("Streaming file...");
                        string path = RequestedFile.ServerPath;
                        // A separator is appended only when missing, using "/" if the path already
                        // contains one. For example "\\srv\share" plus "a.mp3" gives
                        // "\\srv\share\a.mp3".
                        if (!path.EndsWith("\\") && !path.EndsWith("/"))
                        {
                            string slash = "\\";
                            if (path.Contains("/"))
                                slash = "/";
                            path += slash;
                        }
                        path += RequestedFile.FileName;
                        StreamFile(path);
                        return;
                    }
                }

                if (MyFile != null)
                {
                    System.Diagnostics.Debug.WriteLine("Item is Document");
                    if (AvoidRedirects)
                    {
                        System.Diagnostics.Debug.WriteLine("Streaming file...");
                        System.IO.Stream stream = MyFile.OpenBinaryStream();
                        StreamFile(stream, MyFile.ServerRelativeUrl);
                        return;
                    }
                    System.Diagnostics.Debug.WriteLine("Redirecting to file...");
                    // The redirect ends the response, so the display-form lookup below runs only
                    // for items with no file.
                    Response.Redirect(MyFile.ServerRelativeUrl);
                }
                System.Diagnostics.Debug.WriteLine("Item is List Item");
                if (AvoidRedirects)
                    System.Diagnostics.Debug.WriteLine("Impossible to stream, cannot avoid redirection.");
                //otherwise, get the dispform.
                string url = "";
                // Only the first display form is used. Its URL gets ?ID= and, when the request had
                // a referrer, an URL-encoded Source so the form can link back.
                foreach (SPForm form in MyList.Forms)
                {
                    if (form.Type != PAGETYPE.PAGE_DISPLAYFORM)
                        continue;
                    url = form.ServerRelativeUrl + "?ID=" + MyItem.ID.ToString() + (Request.UrlReferrer != null ? "&Source=" + HttpUtility.UrlEncode(Request.UrlReferrer.ToString()) : string.Empty);
                    System.Diagnostics.Debug.WriteLine("Redirecting to file...");
                    Response.Redirect(url);
                    break;
                }
                // The URL stays empty only when the list has no display form, because a successful
                // redirect ends the response before this check.
                if (string.IsNullOrEmpty(url))
                {
                    SetError("Cannot locate display form for list item.");
                }
            });
            System.Diagnostics.Debug.WriteLine("Leaving ForwardToItem()");
        }
        #endregion
        #region Protected Members
        /// <summary>
        /// Label that SetError fills with the error text shown on the page.
        /// </summary>
        protected Label lblError;
        #endregion
        #region Events
        #region Page load
        /// <summary>
        /// Turns off client and proxy caching with an expiry one day in the past, so every request
        /// reaches the server and is counted. It then validates the query string and forwards the
        /// client, unless DetectErrors has set an error status.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            // Debug output is flushed on every write, so the trace lines around each step show up
            // even if the request ends early through a redirect or Response.End.
            System.Diagnostics.Debug.AutoFlush = true;

            System.Diagnostics.Debug.WriteLine("Executing \"base.OnLoad(e);\"");
            base.OnLoad(e);
            System.Diagnostics.Debug.WriteLine("Finished executing \"base.OnLoad(e);\"");

            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            Response.Cache.SetExpires(DateTime.Now.AddDays(-1));
            Response.ExpiresAbsolute = DateTime.Now.AddDays(-1);
            //detect errors
            System.Diagnostics.Debug.WriteLine("Detecting Errors...");
            if (DetectErrors())
            {
                //errors were detected - no point in continuing.
            }
            else
            {
                System.Diagnostics.Debug.WriteLine("No Errors Found.");
                // Reading FileList here parses and caches the linked-file data before
                // ForwardToItem needs it; the value is only logged.
                if (FileList == null)
                    System.Diagnostics.Debug.WriteLine("FileList == null");
                else
                    System.Diagnostics.Debug.WriteLine(FileList.ToString());

                System.Diagnostics.Debug.WriteLine("Executing \"ForwardToItem();\"");
                ForwardToItem();
                System.Diagnostics.Debug.WriteLine("Finished executing \"ForwardToItem();\"");
            }
        }
        #endregion
        #endregion
    }
}

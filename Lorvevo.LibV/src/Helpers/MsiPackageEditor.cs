/*
 * Reads and edits a Windows Installer database that wraps a package, using the Database class of
 * Microsoft.Deployment.WindowsInstaller. Open sets mMsiFile and mIsFileOpened. Every public method
 * returns false or does nothing until an Open has succeeded. StampPackageIdentity and
 * WriteProperties change the summary information, the Property table and the Upgrade table,
 * Commit2 writes those pending changes, and Close2 releases the database. ReadPackageIdentity
 * works the other way: it copies codes and properties into a WrapperMsiFile and picks the creating
 * tool from the summary Subject.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Lorvevo.LibV;
using Lorvevo.LibV.PackageFiles;

namespace Helpers
{
    internal sealed partial class MsiPackageEditor
    {
        /// <summary>
        /// Null until the first Open, true while a database is held, and false after Close2. Every
        /// public method tests both HasValue and Value, so null and false are treated alike.
        /// </summary>
        bool? mIsFileOpened;
        /// <summary>
        /// The open database, meaningful only while mIsFileOpened is true.
        /// </summary>
        Database mMsiFile;

        #region Limited Support Methods 

        /// <summary>
        /// Gives the wrapper new identity codes tied to the package: a package code in the summary
        /// information, product and upgrade codes in the Property table, and two new Upgrade rows.
        /// Returns false if no database is open or any step throws. The changes stay pending until
        /// Commit2.
        /// </summary>
        public bool StampPackageIdentity(AppVPackage package, WrapperMsiFile sourceFile, bool keepIdsForMigration)
        {
            if (!this.mIsFileOpened.HasValue || !this.mIsFileOpened.Value)
            {
                return false;
            }

            // By default the package and product codes are new random GUIDs and the upgrade code
            // is the package's PackageId, so wrappers of the same package share an upgrade code.
            Guid msiPackageCode = Guid.NewGuid(),
                 msiProductCode =  Guid.NewGuid(),
                 msiUpgradeCode = package.Properties.PackageId;

            // For migration, all three codes are taken from the source wrapper and replace the
            // defaults chosen above.
            if (keepIdsForMigration)
            {
                msiPackageCode = sourceFile.MsiPackageCode;
                msiProductCode = sourceFile.MsiProductCode;
                msiUpgradeCode = sourceFile.MsiUpgradeCode;
            }

            SummaryInfo info = null;
            View v = null;
            string newMsiVersionString = string.Format("{0}.0", package.Properties.PackageVersion);

            try
            {
                info = this.mMsiFile.SummaryInfo;

                // The package code is stored in braces and in lower case, while the Property table
                // values below use upper case.
                info.RevisionNumber = @"{" + msiPackageCode.ToString().ToLowerInvariant() + @"}";
                info.CreatingApp = @"Lorvevo Lib-V";
                info.LastSavedBy = string.Empty;
                info.LastSaveTime = DateTime.Now;
                info.CreateTime = DateTime.Now;
                // Persist writes the summary information into the database before the object is
                // closed. The view steps below work on the database itself.
                info.Persist();
                info.Close();

                // The GUID is written into the SQL text. Only an existing ProductCode or
                // UpgradeCode row is updated; no row is added.
                v = this.mMsiFile.OpenView("UPDATE Property SET Value = '{" + msiProductCode.ToString().ToUpperInvariant() + "}' WHERE Property = 'ProductCode'");
                v.Execute();
                v.Close();

                v = this.mMsiFile.OpenView("UPDATE Property SET Value = '{" + msiUpgradeCode.ToString().ToUpperInvariant() + "}' WHERE Property = 'UpgradeCode'");
                v.Execute();
                v.Close();

                // Removes every Upgrade row except those whose ActionProperty is
                // APPV_CLIENT_INSTALLED, so stamping twice does not leave older OLDPRODUCTS or
                // NEWPRODUCTFOUND rows next to the new ones.
                v = this.mMsiFile.OpenView(@"DELETE FROM Upgrade WHERE ActionProperty <> 'APPV_CLIENT_INSTALLED'");
                v.Execute();
                v.Close();

                // Parameter markers are bound by record field position: field 1 is the upgrade
                // code and field 2 the version. This row puts the new version in VersionMax, and
                // the next row puts it in VersionMin.
                v = this.mMsiFile.OpenView(@"INSERT INTO Upgrade (UpgradeCode,VersionMin,VersionMax,Language,Attributes,Remove,ActionProperty) VALUES (?,NULL,?,NULL,513,NULL,'OLDPRODUCTS')");
                using (Record r = this.mMsiFile.CreateRecord(2))
                {
                    r.SetString(1, "{" + msiUpgradeCode.ToString().ToUpperInvariant() + "}");
                    r.SetString(2, newMsiVersionString);
                    v.Execute(r);
                }
                v.Close();

                v = this.mMsiFile.OpenView(@"INSERT INTO Upgrade (UpgradeCode,VersionMin,VersionMax,Language,Attributes,Remove,ActionProperty) VALUES (?,?,NULL,NULL,515,NULL,'NEWPRODUCTFOUND')");
                using (Record r = this.mMsiFile.CreateRecord(2))
                {
                    r.SetString(1, "{" + msiUpgradeCode.ToString().ToUpperInvariant() + "}");
                    r.SetString(2, newMsiVersionString);
                    v.Execute(r);
                }
                v.Close();
                
            }
            catch
            {
                // Steps that completed before the exception stay in the database's pending state
                // and are not rolled back here.
                return false;
            } 
            finally
            {
                // The view may already be closed by the last step. This releases a view that an
                // exception left open.
                if (v != null)
                {
                    v.Close();
                }
            }

            return true;
        }

        #region Property AddOrSet 

        /// <summary>
        /// Reports whether the Property table has a row named propName by fetching at most one
        /// record.
        /// </summary>
        bool Property_CheckExists(string propName)
        {
            using (View v = this.mMsiFile.OpenView(@"SELECT Property,Value FROM Property WHERE Property = ?"))
            {
                using (Record p = this.mMsiFile.CreateRecord(1))
                {
                    p.SetString(1, propName);
                    v.Execute(p);
                }

                // Fetch returns null when the query matched no row.
                Record r = v.Fetch();
                if (r == null)
                {
                    v.Close();
                    return false;
                }

                r.Close();
                v.Close();

                return true;
            }
        }

        /// <summary>
        /// Updates an existing row only, so a name that is not in the table changes nothing. New
        /// rows go through Property_Add.
        /// </summary>
        void Property_Set(string propName, string propValue)
        {
            using (View v = this.mMsiFile.OpenView("UPDATE Property SET Value = ? WHERE Property = ?"))
            {
                using (Record r = this.mMsiFile.CreateRecord(2))
                {
                    r.SetString(1, propValue);
                    r.SetString(2, propName);
                    v.Execute(r);
                    r.Close();
                    v.Close();
                }
            }
        }

        /// <summary>
        /// The Property table is keyed on Property, so inserting a name that already exists fails.
        /// Callers therefore check with Property_CheckExists first.
        /// </summary>
        void Property_Add(string propName, string propValue)
        {
            using (View v = this.mMsiFile.OpenView("INSERT INTO Property (Property, Value) VALUES (?,?)"))
            {
                using (Record r = this.mMsiFile.CreateRecord(2))
                {
                    r.SetString(1, propName);
                    r.SetString(2, propValue);
                    v.Execute(r);
                    r.Close();
                    v.Close();
                }
            }
        }

        #endregion


        /// <summary>
        /// Copies the Add/Remove Programs fields, the manufacturer, the product name and the
        /// version from propSource into the Property table, and writes the package's PackageId as
        /// PACKAGE_GUID. Returns false if nothing is open, if propSource is null or if a query
        /// throws.
        /// </summary>
        public bool WriteProperties(AppVPackage package, WrapperMsiFile propSource)
        {
            if (!this.mIsFileOpened.HasValue || !this.mIsFileOpened.Value)
            {
                return false;
            }

            if (propSource == null)
            {
                return false;
            }

            try
            {
                // A null field leaves its property untouched, and a non-null field updates the row
                // or inserts it when absent. The next three blocks do the same for contact, info
                // URL and manufacturer.
                if (propSource.ArpComments != null)
                {
                    if (this.Property_CheckExists("ARPCOMMENTS"))
                    {
                        this.Property_Set("ARPCOMMENTS", propSource.ArpComments);
                    }
                    else
                    {
                        this.Property_Add("ARPCOMMENTS", propSource.ArpComments);
                    }
                }

                if (propSource.ArpContact != null)
                {
                    if (this.Property_CheckExists("ARPCONTACT"))
                    {
                        this.Property_Set("ARPCONTACT", propSource.ArpContact);
                    }
                    else
                    {
                        this.Property_Add("ARPCONTACT", propSource.ArpContact);
                    }
                }

                if (propSource.ArpInfoUrl != null)
                {
                    if (this.Property_CheckExists("ARPURLINFOABOUT"))
                    {
                        this.Property_Set("ARPURLINFOABOUT", propSource.ArpInfoUrl);
                    }
                    else
                    {
                        this.Property_Add("ARPURLINFOABOUT", propSource.ArpInfoUrl);
                    }
                }

                if (propSource.ManufacturerName != null)
                {
                    if (this.Property_CheckExists("Manufacturer"))
                    {
                        this.Property_Set("Manufacturer", propSource.ManufacturerName);
                    }
                    else
                    {
                        this.Property_Add("Manufacturer", propSource.ManufacturerName);
                    }
                }

                // These three only update, so they take effect only where the wrapper already has
                // the rows.
                this.Property_Set("PACKAGE_GUID", "{" + package.Properties.PackageId.ToString().ToUpperInvariant() + "}");

                this.Property_Set("ProductName", propSource.ProductName);
                this.Property_Set("ProductVersion", propSource.ProductVersion);

            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Commits pending changes to the file. Returns false if nothing is open or the commit
        /// throws.
        /// </summary>
        public bool Commit2()
        {
            if (!this.mIsFileOpened.HasValue || !this.mIsFileOpened.Value)
            {
                return false;
            }

            try
            {
                this.mMsiFile.Commit();
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Exceptions from closing are swallowed, so Close2 always goes on to clear the open flag.
        /// </summary>
        void Close()
        {
            try
            {
                this.mMsiFile.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing unless a database is open. It then sets the flag to false, so a later Open
        /// can load a file again.
        /// </summary>
        public void Close2()
        {
            if (!this.mIsFileOpened.HasValue || !this.mIsFileOpened.Value)
            {
                return;
            }

            this.Close();
            this.mIsFileOpened = false;
        }

        /// <summary>
        /// Opens fileLocation for transacted editing when forEdit is true and read-only otherwise.
        /// If a database is already open it returns true at once and ignores fileLocation. A
        /// missing file or an open error gives false.
        /// </summary>
        public bool Open(string fileLocation, bool forEdit)
        {
            if (this.mIsFileOpened.HasValue && this.mIsFileOpened.Value)
            {
                return true;
            }

            try
            {
                if (!File.Exists(fileLocation))
                {
                    // This is thrown inside the try, so the catch turns it into a false result.
                    throw new System.IO.FileNotFoundException("Specified MSI file could not be found.", fileLocation);
                }

                this.mMsiFile = (forEdit) ? new Database(fileLocation, DatabaseOpenMode.Transact) : new Database(fileLocation, DatabaseOpenMode.ReadOnly);

                this.mIsFileOpened = true;

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Runs on every path. After a successful open the flag is true and nothing happens
                // here.
                if (!this.mIsFileOpened.HasValue || !this.mIsFileOpened.Value)
                {
                    this.Close2();
                }
            }
        }

        #endregion  

        #region Add Info to this Stuff Interface 

        /// <summary>
        /// Fills target from the summary information and the Property table, and returns
        /// PACKAGE_GUID and the creating tool through the out values. Returns false if nothing is
        /// open, if target is null, or if a value cannot be read or parsed.
        /// </summary>
        public bool ReadPackageIdentity(WrapperMsiFile target, out Guid appvPackageId, out PackageOsVersion appvCreationTool)
        {
            // Set first so the out values are defined on every return. Without a PACKAGE_GUID row,
            // appvPackageId stays Guid.Empty even when true is returned.
            appvPackageId = Guid.Empty;
            appvCreationTool = PackageOsVersion.Undefined;
            
            if (!this.mIsFileOpened.HasValue || !this.mIsFileOpened.Value)
            {
                return false;
            }        
            if (target == null)
            {
                return false;
            }

            View v = null;
            SummaryInfo info = null;
            Record r = null;

            try
            {
                info = this.mMsiFile.SummaryInfo;

                // Braces are trimmed before parsing, so text with braces and bare GUID text both
                // parse. Text that is not a GUID throws, and the method returns false with target
                // partly filled.
                target.MsiPackageCode = new Guid(info.RevisionNumber.Trim(new char[] { '{', '}' }));
                                
                using (v = this.mMsiFile.OpenView("SELECT Property,Value FROM Property"))
                {
                    v.Execute();

                    // Walks every Property row; names not listed in the switch are ignored.
                    while ((r = v.Fetch()) != null)
                    {
                        string propertyName = r.GetString("Property");

                        switch (propertyName)
                        {
                            case ("ProductCode") :
                                target.MsiProductCode = new Guid(r.GetString("Value").Trim(new char[] { '{', '}' }));
                            break;

                            case ("UpgradeCode"):
                                target.MsiUpgradeCode = new Guid(r.GetString("Value").Trim(new char[] { '{', '}' }));
                            break;

                            case ("ARPCOMMENTS"):
                                target.ArpComments = r.GetString("Value");
                            break;

                            case ("ARPCONTACT"):
                               target.ArpContact = r.GetString("Value");
                            break;

                            case ("ARPURLINFOABOUT"):
                                target.ArpInfoUrl = r.GetString("Value");
                            break;

                            case ("Manufacturer"):
                                target.ManufacturerName = r.GetString("Value");
                            break;

                            case ("PACKAGE_GUID"):
                                appvPackageId = new Guid(r.GetString("Value").Trim(new char[] { '{', '}' }));
                            break;

                            case ("ProductName"):
                                target.ProductName = r.GetString("Value");
                            break;

                            case ("ProductVersion"):
                                target.ProductVersion = r.GetString("Value");
                            break;
                        }

                        // Each record is closed before the next Fetch. r keeps the last record for
                        // the finally block.
                        r.Close();
                    }

                    v.Close();
                }

                if (!string.IsNullOrEmpty(info.Subject))
                {
                    if (info.Subject.Contains("10.0."))
                    {
                        appvCreationTool = PackageOsVersion.Sigen;
                    }

                    if (info.Subject.Contains("5.0.10107.0"))
                    {
                        appvCreationTool = PackageOsVersion.AppvSequencer2012;
                    }

                    if (info.Subject.Contains("5.1.85.0"))
                    {
                        appvCreationTool = PackageOsVersion.AppvSequencer2014;
                    }
                }
            }
            catch(Exception)
            {
                return false;
            }
            finally
            {
                // Releases whatever the try left open when a query or parse throws part way
                // through.
                if (r != null && !r.IsClosed)
                {
                    r.Close();
                }

                if (v != null && !v.IsClosed)
                {
                    v.Close();
                }

                if (info != null && !info.IsClosed)
                {
                    info.Close();
                }
            }

            return true;
        }

        #endregion  
    }
}

/*
 * Removes leftover files from the folder the executable runs from: install logs, install-state
 * files, .txt and .tmp files there, then the contents of the AutoBackup, CachedData and
 * CompressedRecords subfolders, and finally those folders themselves. Main makes one call, and
 * every step runs in sequence inside its own try block, so a failure in one step never stops the
 * later ones.
 */
using System;
using System.IO;
using System.Windows.Forms;


namespace TotalSecureMessagingDeinstallationStub
{
    static class Program
    {
        #region FIELD

        #endregion

        #region METHODS

        /// <summary>
        /// The single-threaded apartment attribute is the usual requirement for Windows Forms,
        /// which CleanDirectories uses to show its error message boxes.
        /// </summary>
        [STAThread]
        static void Main()
        {
            CleanDirectories();
        }

        static void CleanDirectories()
        {
  

            // BaseDirectory is the folder holding the running executable, not the process's
            // working directory. Every pattern search and subfolder path below is rooted here.
            string currentdir = System.AppDomain.CurrentDomain.BaseDirectory;

            // If GetFiles throws here, the catch below is empty, so any remaining top-level
            // patterns in this block are skipped without a message.
            try
            {
                foreach (string file in System.IO.Directory.GetFiles(currentdir, "*.InstallLog"))
                {
                    // Each file has its own try, so one locked or protected file shows a message
                    // and the loop moves on to the next file.
                    try
                    {
                        System.IO.File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show("Error deleting file : " + ex.Message.ToString(), "calvoVan Uninstall", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                }

                // clean InstallState files
                foreach (string file in System.IO.Directory.GetFiles(currentdir, "*.InstallState"))
                {
                    try
                    {
                        System.IO.File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show("Error deleting file : " + ex.Message.ToString(), "calvoVan Uninstall", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                }

                // clean tmp files
                foreach (string file in System.IO.Directory.GetFiles(currentdir, "*.txt"))
                {
                    try
                    {
                        System.IO.File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show("Error deleting file : " + ex.Message.ToString(), "calvoVan Uninstall", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                }
            }
            catch (Exception)
            {
             
            }

           
            // clean tmp files
            try
            {
 

                // This search has its own try, so it still runs when the searches above fail.
                foreach (string file in System.IO.Directory.GetFiles(currentdir, "*.tmp"))
                    {
                        try
                        {
                            System.IO.File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            System.Windows.Forms.MessageBox.Show("Error deleting file : " + ex.Message.ToString(), "calvoVan Uninstall", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                    }
             
            }
            catch
            {
            }


            // Inside this block one failed delete exits the loop, leaving the rest of this
            // folder's files in place with no message. The same holds for the other subfolder
            // blocks.
            try
            {
                // GetFiles without a search option lists only files directly inside the folder.
                // Nested folders and their contents are left alone.
                foreach (String file in System.IO.Directory.GetFiles(System.IO.Path.Combine(currentdir, "AutoBackup")))
                {

                    System.IO.File.Delete(file);
                }
            }
            catch
            {
            }


            try
            {
                foreach (String file in System.IO.Directory.GetFiles(System.IO.Path.Combine(currentdir,"CachedData")))
                {

                    System.IO.File.Delete(file);
                }
            }
            catch
            {

            }


            try
            {
                foreach (String file in System.IO.Directory.GetFiles(System.IO.Path.Combine(currentdir, "AutoBackup")))
                {

                    System.IO.File.Delete(file);
                }
            }
            catch
            {

            }


            try
            {
                foreach (String file in System.IO.Directory.GetFiles(System.IO.Path.Combine(currentdir,"CompressedRecords")))
                {

                    System.IO.File.Delete(file);
                }
            }
            catch
            {

            }


            // The folders are emptied before this point because Directory.Delete without the
            // recursive flag only removes an empty folder. If any file or subfolder is left, it
            // throws, and the empty catch keeps the folder.
            try
            {
                System.IO.Directory.Delete(System.IO.Path.Combine(currentdir,"CompressedRecords"));
         
            }
            catch
            {

            }

            try
            {
                System.IO.Directory.Delete(System.IO.Path.Combine(currentdir, "CachedData"));

            }
            catch
            {

            }
            try
            {
                System.IO.Directory.Delete(System.IO.Path.Combine(currentdir, "AutoBackup"));

            }
            catch
            {

            }



        }

  
        #endregion

    }

    #region STRUCTURE


    #endregion


    #region CLASSES


    #endregion
}

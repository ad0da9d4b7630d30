/*
 * Copies the Help Library local store (the folder named by the LocalStore registry value) to a
 * folder the user picks, or points the help system at an already copied store. backupMSDN reads
 * LocalStore through getLocalStoreValue, checks the destination drive's free space against
 * localStoreDirSize, then copies the tree with directoryCopy. locateMSDN rewrites the first query
 * manifest and the LocalStore value to the chosen folder. It then kills HelpLibAgent.exe and lists
 * the book names found in scopes.xml. Both button handlers catch any exception and show its
 * message, with the exception type name as the caption.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Windows;
using System.Xml;
using Microsoft.Win32;
using System.Windows.Forms;

namespace MSDN_to_USB
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Full path including the hive name, as Registry.SetValue needs; it is only used on a
        /// 32-bit OS.
        /// </summary>
        const string helpViewer1 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Help\v1.0";

        const string noBooks = "Here is how to install MSDN documentation:\n\n" +

          "1- Open Visual Studio 2010 Ultimate (apply also to any 2010 Express edition): Click on Help menu -> Manage Help Settings.\n" +

          "2- Choose \"Install content from disk\" If you have Visual Studio 2010 Ultimate DVD. Browse it to this file: \\ProductDocumentation\\HelpContentSetup.msha.\n" +

          "3- If you don't have the DVD, choose \"Install content from online\".";

        const string noIDE = "Come back again when done installing a Visual Studio 2010 IDE product like:\n\n" +

          "Visual Studio 2010 Ultimate\n" +
          "Visual C# 2010 Express\n" +
          "Visual Basic 2010 Express\n" +
          "Visual C++ 2010 Express\n" +
          "Visual Web Developer 2010 Express";

        public MainWindow()
        {
          InitializeComponent();
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
              backupMSDN();
            }
            catch (Exception ex)
            {
              // Any failure in the copy, such as an access or IO error, ends up here, so a partly
              // copied destination can remain.
              System.Windows.MessageBox.Show(ex.Message,ex.GetType().Name);
            }
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
              locateMSDN();
            }
            catch (Exception ex)
            {
              System.Windows.MessageBox.Show(ex.Message,ex.GetType().Name);
            }
        }

        private void backupMSDN()
        {
          string localStoreDir = getLocalStoreValue();
          // Null when either the key or the LocalStore value is absent; with nothing to copy, the
          // window closes.
          if (localStoreDir == null)
          {
            System.Windows.MessageBox.Show(noIDE, "Missing dependency !");
            Close();
            return;
          }

          Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog();
          // The name picked in this dialog is used as the destination folder path, not as a file;
          // directoryCopy creates it if needed.
          sfd.FileName = "MSDN HelpLibrary";
          sfd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

          // ShowDialog returns a nullable bool; on cancel it is false and nothing is copied.
          if(sfd.ShowDialog().Value)
          {
            DirectoryInfo dirLocalStore = new DirectoryInfo(localStoreDir);
            DriveInfo destDrive = new DriveInfo(sfd.FileName);

            // Compares free space with the total bytes of every file in the store; for example, a
            // 2 GB store needs at least 2 GB free, even if some files already exist at the
            // destination.
            if (destDrive.AvailableFreeSpace < localStoreDirSize(dirLocalStore))
            {
              System.Windows.MessageBox.Show("Free some space from " + destDrive.Name + " then retry.", "Not enough space !");
              return;
            }

            directoryCopy(localStoreDir, sfd.FileName);

            System.Windows.MessageBox.Show("Successfully copied " + localStoreDir + " to " + sfd.FileName, "Done.");
          }
        }

        private void locateMSDN()
        {
          string localStoreDir = getLocalStoreValue();
          if (localStoreDir == null)
          {
            System.Windows.MessageBox.Show(noIDE, "Missing dependency !");
            Close();
            return;
          }

          FolderBrowserDialog fbd = new FolderBrowserDialog();
          fbd.ShowNewFolderButton = false;

          // Cancelling returns before any manifest or registry change is made.
          if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
          {
            localStoreDir = fbd.SelectedPath;
          }
          else
          {
            return;
          }

          #region Updating queryManifest.xml

          string manifestDir = localStoreDir + "\\manifest\\";

          DirectoryInfo dirManifest = new DirectoryInfo(manifestDir);
          // The chosen folder must hold manifest\queryManifest*.xml; if none match, queryFiles[0]
          // throws and button2_Click shows the error.
          FileInfo[] queryFiles = dirManifest.GetFiles("queryManifest*.xml", SearchOption.TopDirectoryOnly);

          XmlDocument qdoc = new XmlDocument();
          qdoc.Load(queryFiles[0].FullName);

          // Takes the children of the root's first child's first child; the first two of them must
          // be the catalog path and the content path, in that order.
          XmlNodeList historyNodes = qdoc.DocumentElement.FirstChild.FirstChild.ChildNodes;

          historyNodes[0].InnerText = localStoreDir + "\\catalogs\\VS\\100\\EN-US";
          historyNodes[1].InnerText = localStoreDir + "\\content";

          qdoc.Save(queryFiles[0].FullName);
          #endregion

          #region Updating Help Library Agent registry
          RegistryKey helpLibAgent;

          if (Environment.Is64BitOperatingSystem)
          {
            // Opens the 64-bit view explicitly so the value is written where getLocalStoreValue
            // reads it on a 64-bit OS; the key is opened writable.
            using (RegistryKey machineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (helpLibAgent = machineKey.OpenSubKey(@"SOFTWARE\Microsoft\Help\v1.0",true))
            {
              helpLibAgent.SetValue("LocalStore", localStoreDir);
            }
          }
          else
          {
            Registry.SetValue(helpViewer1, "LocalStore", localStoreDir);
          }
          #endregion

          //Forcing Help Library Agent to refresh its settings
          Process.Start("taskkill.exe", "/f /im HelpLibAgent.exe");

          // scopes.xml lists the installed books; if it is missing, no content was installed in
          // the chosen store.
          string booksManifest = localStoreDir + "\\content\\Microsoft\\scopes.xml";

          FileInfo fileBooksManifest = new FileInfo(booksManifest);
          if(!fileBooksManifest.Exists)
          {
            System.Windows.MessageBox.Show(noBooks, "No books to copy !");
            return;
          }
          
          string messg = "";
          ArrayList books = new ArrayList();

          //Check if Microsoft books were successfully installed
          using (XmlReader reader = XmlReader.Create(booksManifest))
          {
            // Only scope elements inside the first catalog element are counted, because the
            // subtree reader stops at that catalog's end.
            reader.ReadToFollowing("catalog");
            XmlReader catalog = reader.ReadSubtree();
            while (catalog.ReadToFollowing("scope"))
            {
              catalog.MoveToAttribute("displayname");
              books.Add(catalog.Value);
            }
            //The basic "Help on help" book goes alongside with every installation,
            //so there's no point mention it
            books.Remove("Help on Help");
            catalog.Close();
          }

          // A count of zero here means only the default book was installed.
          if(books.Count == 0)
          {
            System.Windows.MessageBox.Show(noBooks, "No books to copy !");
            return;
          }
          else
          {
            int bookCount = 1;
            foreach (String book in books)
            {
              // For example, books "A" and "B" build "1- A\n2- B\n".
              messg = messg + (bookCount++) + "- " + book + "\n";
            }
            System.Windows.MessageBox.Show(
            messg + "\n" +
            "You can now view MSDN documentation from any Visual Studio 2010 IDE product, using F1.",
            "MSDN books installed :");

          }
          
        }

        private string getLocalStoreValue()
        {
          // The view depends on the OS bitness, not the process bitness, so a 32-bit process on
          // 64-bit Windows still reads the 64-bit key rather than the redirected one.
          RegistryView registryView = RegistryView.Registry32;
          if (Environment.Is64BitOperatingSystem)
          {
            registryView = RegistryView.Registry64;
          }
          string localStoreDir = null;
          using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
          using (RegistryKey helpLibAgent = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Help\v1.0"))
          {
            if(helpLibAgent != null)
            {
              localStoreDir = (string)helpLibAgent.GetValue("LocalStore");
            }
          }
          return localStoreDir;
        }

        /// <summary>
        /// Copies one level's files first and then recurses into each subfolder, building each
        /// destination path by joining with a backslash. Existing files with the same name are
        /// overwritten.
        /// </summary>
        private void directoryCopy(string sourceDirName, string destDirName)
        {
          // Get the subdirectories for the specified directory.
          DirectoryInfo dir = new DirectoryInfo(sourceDirName);
          // Subfolders are listed before the destination is created.
          DirectoryInfo[] dirs = dir.GetDirectories();

          // If the destination directory doesn't exist, create it. 
          if (!Directory.Exists(destDirName))
          {
            Directory.CreateDirectory(destDirName);
          }

          // Get the files in the directory and copy them to the new location.
          FileInfo[] files = dir.GetFiles();
          string destFilePath;
          foreach (FileInfo file in files)
          {
            destFilePath = destDirName +"\\"+ file.Name;
            file.CopyTo(destFilePath, true);
          }

          // Copy subdirectories and their contents to new location.
          string destSubDirPath;
          foreach (DirectoryInfo subdir in dirs)
          {
            destSubDirPath = destDirName +"\\"+ subdir.Name;
            directoryCopy(subdir.FullName, destSubDirPath);
        }
      }

      /// <summary>
      /// Sums file lengths recursively; for example, three 10-byte files plus a subfolder holding
      /// one 5-byte file give 35.
      /// </summary>
      private long localStoreDirSize(DirectoryInfo localStoreDir)
      {
        long size = 0;    
        // Add file sizes.
        FileInfo[] files = localStoreDir.GetFiles();
        foreach (FileInfo file in files)
        {
          size += file.Length;
        } 
        DirectoryInfo[] subDirs = localStoreDir.GetDirectories();
        foreach (DirectoryInfo subDir in subDirs)
        {
          size += localStoreDirSize(subDir);  
        }
        return size;
      }

      private void exit_Click(object sender, RoutedEventArgs e)
      {
          this.Close();
      }

      private void about_Click(object sender, RoutedEventArgs e)
      {
          // Shown modally, so the main window waits until the About window closes.
          About abt = new About();
          abt.ShowDialog();
      }

      private void help_Click(object sender, RoutedEventArgs e)
      {
        // Readme.txt is resolved against the current working directory, not the executable's
        // folder.
        Process.Start("Notepad.exe", "Readme.txt");
      }
    }
}

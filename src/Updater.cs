using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace EZmic
{
    /// <summary>Mise a jour en arriere-plan : le flux (appSettings "UpdateFeed" de App.config,
    /// vide = aucune verification) donne version.txt, EZMicSetup.exe et EZMicSetup.exe.sig,
    /// sa signature RSA SHA-256 par la cle publique "UpdateKey" ; l'installeur verifie
    /// attend dans %LOCALAPPDATA%\EZMic\update. Aucun type WPF ici.</summary>
    public static class Updater
    {
        public static event Action Changed;

        /// <summary>Dossier du programme en cours.</summary>
        public static string AppDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>Version de l'installeur telecharge et pret, null jusque-la.</summary>
        public static string ReadyVersion { get; private set; }

        public static string InstallerPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EZMic", "update", "EZMicSetup.exe"); }
        }

        /// <summary>Lance la verification hors du fil de l'interface.</summary>
        public static void Start()
        {
            string feed = ConfigurationManager.AppSettings["UpdateFeed"];
            if (string.IsNullOrEmpty(feed))
                return;
            string key = ConfigurationManager.AppSettings["UpdateKey"];
            // Check runs on a pool thread, so Changed handlers run there as well.
            ThreadPool.QueueUserWorkItem(delegate { Check(feed, key); });
        }

        /// <summary>Telecharge l'installeur si le flux annonce une version plus recente que le
        /// moteur en place et qu'il porte la signature de la cle (XML RSAKeyValue) ; un echec
        /// est journalise et laisse ReadyVersion a null.</summary>
        public static void Check(string feed, string key)
        {
            // Trimming then adding one slash makes "feed" and "feed/" both give a single separator
            // before "version.txt".
            string root = feed.TrimEnd('/') + "/";
            try
            {
                using (var web = new WebClient())
                {
                    // Trim drops the trailing newline, as in "1.2.0\n". Text that is not a version
                    // makes Parse throw, so the catch below logs it.
                    Version offered = Version.Parse(web.DownloadString(root + "version.txt").Trim());
                    Version installed = UpdateCore.InstalledVersion(Path.Combine(AppDir, "EZMicServer.exe"));
                    // A null installed version counts as older, so the download goes ahead. An
                    // equal version returns here, with no log line and no Changed.
                    if (installed != null && offered <= installed)
                        return;
                    byte[] setup;
                    using (var rsa = new RSACryptoServiceProvider())
                    {
                        rsa.FromXmlString(key);
                        setup = web.DownloadData(root + "EZMicSetup.exe");
                        // The check runs before anything is written, so an installer that fails it
                        // never reaches InstallerPath. The throw leads to the catch, and Changed
                        // is not raised.
                        if (!rsa.VerifyData(setup, "SHA256", web.DownloadData(root + "EZMicSetup.exe.sig")))
                            throw new CryptographicException("signature de l'installeur invalide");
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(InstallerPath));
                    File.WriteAllBytes(InstallerPath, setup);
                    // This is set only after the file is on disk.
                    ReadyVersion = offered.ToString();
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogWrite("mise a jour : verification impossible (" + ex.Message + ")");
                return;
            }
            LogWriter.LogWrite("mise a jour : " + ReadyVersion + " prete");
            Changed?.Invoke();
        }
    }
}

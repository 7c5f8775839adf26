/*
 * Watches the input folder of each running folder rule and signs every file created there, using
 * the slot class that matches the rule's profile type. Start checks the rule, its folders and an
 * optional certificate password, then registers a FileSystemWatcher under the rule name in a
 * shared table; Stop disposes it and removes it. Each Created event is passed to the thread pool,
 * where SignFile waits for the file to settle and builds the slot by reflection. The signed bytes
 * reach the output folder only when TrySign reports Success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CyraLor.classes;
using CyraLor.slots;
using NorroBex;

namespace CyraLor
{
    /// <summary>
    /// Runs the folder rules of profiles.xml: while a rule runs, each new file of its input
    /// folder is signed by the rule's profile into its output folder, under the same name.
    /// </summary>
    public static class FolderRule
    {
        /// <summary>
        /// Maps each rule name to its live watcher. Start and Stop both lock on this table, so a
        /// rule runs at most once even when calls come from different threads.
        /// </summary>
        private static readonly Dictionary<string, FileSystemWatcher> m_running = new Dictionary<string, FileSystemWatcher>();

        /// <summary>
        /// Maps each profile type to its slot class, with keys compared ignoring case. Start
        /// refuses a rule whose profileType is not a key here, and every class listed takes the six
        /// arguments that SignFile passes to its constructor.
        /// </summary>
        private static readonly Dictionary<string, Type> m_slots = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "pdf", typeof(PdfSlot) },
            { "detached", typeof(DetachedSlot) },
            { "pdf envelope", typeof(PdfContainerSlot) },
            { "word", typeof(WordSlot) },
            { "excel", typeof(ExcelSlot) },
            { "PocketOffice", typeof(OpenOfficeSlot) },
        };

        public static ErrorNumbers Start(string rule, string password)
        {
            lock (m_running)
            {
                if (m_running.ContainsKey(rule))
                    return ErrorNumbers.RuleIsAlreadyRunning;
                FolderRuleXML folderRule = ProfileXML.GetProfile(rule, "folder rule") as FolderRuleXML;
                if (folderRule == null || !m_slots.ContainsKey(folderRule.profileType))
                    return ErrorNumbers.ProfileDoesNotExist;
                if (!Directory.Exists(folderRule.inputFolder))
                    return ErrorNumbers.SigningProcessError;
                if (!Directory.Exists(folderRule.outputFolder))
                    return ErrorNumbers.CannotWriteToOutputFile;
                // A null or empty password leaves the certificate store as it is. Otherwise the
                // password is set for the profile the rule names, and a rejected password stops
                // the rule before any watcher exists.
                if (!string.IsNullOrEmpty(password))
                {
                    if (!CertificateStore.SetPassword(password, ProfileXML.GetProfile(folderRule.profile, folderRule.profileType)))
                        return ErrorNumbers.PasswordIncorrect;
                }
                FileSystemWatcher watcher = new FileSystemWatcher(folderRule.inputFolder);
                // Signing sleeps and retries for up to half a minute, so each event is queued to
                // the thread pool instead of running on the watcher's event thread.
                watcher.Created += (sender, e) => ThreadPool.QueueUserWorkItem(_ => SignFile(folderRule, e.FullPath));
                watcher.EnableRaisingEvents = true;
                m_running.Add(rule, watcher);
                return ErrorNumbers.Success;
            }
        }

        public static void Stop(string rule)
        {
            lock (m_running)
            {
                if (m_running.TryGetValue(rule, out FileSystemWatcher watcher))
                {
                    // Disposing stops further events, but work items already queued still run.
                    // Stopping a rule that is not running does nothing.
                    watcher.Dispose();
                    m_running.Remove(rule);
                }
            }
        }

        private static void SignFile(FolderRuleXML rule, string path)
        {
            byte[] content = null;
            // the file may still be being written: wait until its length stops changing and it
            // can be read whole
            long length = -1;
            // Each pass waits a second, then opens the file without sharing, which throws
            // IOException while the writer still holds it. A pass that sees a new length only
            // records it, so reading needs two passes in a row with the same length: for a
            // 500-byte file, pass one stores 500 and pass two reads it. A file that stays empty or
            // keeps changing for 30 passes is dropped.
            for (int i = 0; i < 30 && content == null; i++)
            {
                Thread.Sleep(1000);
                try
                {
                    using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        if (file.Length != length || length == 0)
                        {
                            length = file.Length;
                            continue;
                        }
                        content = new byte[file.Length];
                        file.Read(content, 0, content.Length);
                    }
                }
                catch (IOException)
                {
                }
            }
            if (content == null)
                return;
            MemoryStream output = new MemoryStream();
            // The arguments match the slot constructors that take a profile name; because
            // rule.profile is a string, DetachedSlot's name overload is chosen. The path serves as
            // both file name and display name, and the owner is null.
            object slot = Activator.CreateInstance(m_slots[rule.profileType], path, path, new MemoryStream(content), output, null, rule.profile);
            // TrySign is looked up by name on the slot's runtime type, since the slot is held only
            // as object. Any result other than Success writes nothing and is not reported.
            ErrorNumbers result = (ErrorNumbers)slot.GetType().GetMethod("TrySign").Invoke(slot, null);
            if (result == ErrorNumbers.Success)
                File.WriteAllBytes(Path.Combine(rule.outputFolder, Path.GetFileName(path)), output.ToArray());
        }
    }
}

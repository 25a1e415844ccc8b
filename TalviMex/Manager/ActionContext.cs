/*
 * Holds the state of one action: its session profile, file name, flags such as Cancel and
 * SuppressUI, and the assembly dependencies it collects. Two events let the code running the
 * action report errors or ask for plugins without knowing who handles them. The constructor stamps
 * GeneratorVersion from the global profile.
 */
using System;
using System.Collections.Generic;
namespace TalviMex.Manager {
    public class ActionContext : IDisposable {
        public event PluginsRequestEventHandler PluginsRequested;
        public event ErrorOccurredEventHandler ErrorOccurred;
        public string Action { get; set; }
        public string FileName { get; set; }
        public Version GeneratorVersion { get; set; }
        public List<AssemblyInfo> Dependencies { get; private set; }
        public FractionsType FractionsTypeNumeric { get; set; }
        public bool Cancel { get; set; }
        public bool SuppressUI { get; set; }
        public SessionProfile SessionProfile { get; set; }
        public ActionContext(SessionProfile sessionProfile) {
            this.SessionProfile = sessionProfile;
            this.SuppressUI = false;
            this.Dependencies = new List<AssemblyInfo>();
            GeneratorVersion = GlobalProfile.Info.Version;
        }
        public void AddDependency(AssemblyInfo info) {
            // Duplicates, as judged by Contains, are skipped, so each dependency is listed once.
            if (!Dependencies.Contains(info)) Dependencies.Add(info);
        }
        /// <summary>
        /// Always returns false, so a caller can report and fail in one statement.
        /// </summary>
        public bool RaiseError(string message) {
            if(ErrorOccurred != null) ErrorOccurred(this, message);
            return false;
        }
        public bool RequestPlugins() {
            if (PluginsRequested != null) PluginsRequested(this);
            return false;
        }
        void IDisposable.Dispose() {
            Action = null;
            FileName = null;
            Dependencies = null;
        }
    }
}

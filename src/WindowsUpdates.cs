/*
 * Lists waiting Windows updates and installs chosen ones through the Windows Update Agent COM
 * objects, created late-bound by ProgID and driven through dynamic. Both public methods run the
 * same search for updates that are neither installed nor hidden, and return a Json.Obj dictionary
 * tagged "updates-result" with an "op" of list or install. Install goes from search to a filtered
 * collection, downloads it, keeps the updates that downloaded, installs those, then turns each
 * update's result code into text. The restart flag joins the installer's own report with the
 * system-wide flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Brivaza
{
    // Windows Update through Windows' own update service (the WUA COM object). Listing doesn't need administrator
    // rights; installing does, and finishing the install can mean restarting the computer.
    internal static class WindowsUpdates
    {
        /// <summary>
        /// Passing true to GetTypeFromProgID makes an unregistered ProgID throw instead of
        /// returning null, so a missing component surfaces as an exception to the caller.
        /// </summary>
        private static dynamic Create(string progId)
        {
            return Activator.CreateInstance(Type.GetTypeFromProgID(progId, true));
        }

        /// <summary>
        /// Any failure reading the flag counts as no restart pending, so this check never stops a
        /// result from being returned.
        /// </summary>
        private static bool RebootPending()
        {
            try { return (bool)Create("Microsoft.Update.SystemInfo").RebootRequired; }
            catch { return false; }
        }

        // Not-installed, not-hidden updates — the ones still waiting — as the viewer's checklist needs them.
        public static Dictionary<string, object> List()
        {
            List<object> list = new List<object>();
            dynamic session = Create("Microsoft.Update.Session");
            session.ClientApplicationID = "Brivaza";
            dynamic searcher = session.CreateUpdateSearcher();
            dynamic found = searcher.Search("IsInstalled=0 and IsHidden=0");
            foreach (dynamic u in (IEnumerable)found.Updates)
            {
                List<string> kb = new List<string>();
                foreach (dynamic id in (IEnumerable)u.KBArticleIDs) kb.Add("KB" + (string)id);
                string cat = "";
                // Only the first category's name is kept; a failure leaves the category empty.
                try { if (u.Categories.Count > 0) cat = (string)u.Categories.Item(0).Name; } catch { }
                string severity = "";
                try { severity = (string)u.MsrcSeverity ?? ""; } catch { }
                long size = 0;
                // MaxDownloadSize is unboxed as decimal before narrowing to long; sizeMb below
                // divides by 1,048,576, so 5,242,880 bytes gives 5 and anything under 524,288
                // bytes rounds to 0.
                try { size = (long)(decimal)u.MaxDownloadSize; } catch { }
                // "driver" uses the same Type == 2 test that Install uses to skip drivers when no
                // ids are given.
                list.Add(Json.Obj(
                    "id", (string)u.Identity.UpdateID,
                    "title", (string)u.Title,
                    "kb", string.Join(", ", kb),
                    "category", cat,
                    "severity", severity,
                    "sizeMb", (int)Math.Round(size / 1048576.0),
                    "downloaded", (bool)u.IsDownloaded,
                    "driver", (int)u.Type == 2));
            }
            return Json.Obj("t", "updates-result", "op", "list", "updates", list,
                            "rebootRequired", RebootPending(), "canInstall", ServiceControl.IsAdmin());
        }

        // An empty ids list installs everything that's waiting except drivers; otherwise just the ticked ones, by update id.
        public static Dictionary<string, object> Install(IList<string> ids, Action<string> progress)
        {
            List<object> results = new List<object>();
            // The rights check comes before any COM work, so a caller without them gets an error
            // and an empty results list.
            if (!ServiceControl.IsAdmin())
                return Json.Obj("t", "updates-result", "op", "install", "results", results,
                                "error", "Installing updates needs unattended access to be installed on this computer.");

            dynamic session = Create("Microsoft.Update.Session");
            session.ClientApplicationID = "Brivaza";
            progress("Looking for updates");
            dynamic searcher = session.CreateUpdateSearcher();
            dynamic found = searcher.Search("IsInstalled=0 and IsHidden=0");

            dynamic chosen = Create("Microsoft.Update.UpdateColl");
            foreach (dynamic u in (IEnumerable)found.Updates)
            {
                string id = (string)u.Identity.UpdateID;
                // Ids are compared to UpdateID by plain string equality, so they must be passed
                // exactly as List returned them.
                if (ids.Count > 0 && !ids.Contains(id)) continue;
                if (ids.Count <= 0 && (int)u.Type == 2) continue;       // installing everything leaves driver updates out
                // Failures reading or accepting the licence are ignored and the update is still
                // queued.
                try { if (!(bool)u.EulaAccepted) u.AcceptEula(); } catch { }
                chosen.Add(u);
            }
            // When nothing matched, no download is started and only the current system restart
            // flag is reported.
            if ((int)chosen.Count == 0)
                return Json.Obj("t", "updates-result", "op", "install", "results", results, "rebootRequired", RebootPending());

            progress("Downloading " + ((int)chosen.Count).ToString() + " update(s)");
            dynamic downloader = session.CreateUpdateDownloader();
            downloader.Updates = chosen;
            downloader.Download();

            // Only what downloaded cleanly is installed.
            dynamic ready = Create("Microsoft.Update.UpdateColl");
            // IsDownloaded is read again after Download, so an update that failed to arrive is
            // reported and left out of the install.
            foreach (dynamic u in (IEnumerable)chosen)
            {
                if (!(bool)u.IsDownloaded)
                {
                    results.Add(Json.Obj("id", (string)u.Identity.UpdateID, "title", (string)u.Title, "result", "download failed"));
                    continue;
                }
                ready.Add(u);
            }
            bool reboot = false;
            if ((int)ready.Count > 0)
            {
                progress("Installing " + ((int)ready.Count).ToString() + " update(s)");
                dynamic installer = session.CreateUpdateInstaller();
                installer.Updates = ready;
                dynamic done = installer.Install();
                reboot = (bool)done.RebootRequired;
                // Result k belongs to the k-th update of ready, the collection handed to the
                // installer, so the same index pairs each outcome with its update.
                for (int k = 0; k < (int)ready.Count; k++)
                {
                    int code = (int)done.GetUpdateResult(k).ResultCode;
                    dynamic u = ready.Item(k);
                    // Code 2 maps to installed, 3 to installed with errors and 5 to stopped; every
                    // other code is reported as failed.
                    string outcome = code == 2 ? "installed" : (code == 3 ? "installed with errors" : (code == 5 ? "stopped" : "failed"));
                    results.Add(Json.Obj("id", (string)u.Identity.UpdateID, "title", (string)u.Title, "result", outcome));
                }
            }
            // A restart is reported if either the install asked for one or the system already had
            // one pending.
            return Json.Obj("t", "updates-result", "op", "install", "results", results, "rebootRequired", reboot || RebootPending());
        }
    }
}

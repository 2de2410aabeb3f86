using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    private sealed partial class SettingsSaveScope
    {
        internal partial struct SaveAndApplySettingsStateMachine : IAsyncStateMachine
        {
            void IAsyncStateMachine.MoveNext()
            {
                // The saved settings are published to _settings before the save completes, so that
                // other readers already see the new value. The rollback on failure only happens
                // while _settings is still this same object, so a newer assignment made during the
                // await is never overwritten.
                int state = machineState;
                SettingsSaveScope scope = saveScope;
                bool result = false;
                try
                {
                    bool proceed = true;
                    if (state != 0)
                    {
                        // This is a re-entrancy guard. A second save started while one is pending,
                        // or after the dialog stopped being current, returns false without
                        // touching settings or controls.
                        if (scope.savingSettings || !scope.IsCurrent())
                        {
                            proceed = false;
                        }
                        else
                        {
                            scope.savingSettings = true;
                            previousSettings = scope.form._settings;
                            IEnumerable<Control> source = scope.dialog.Controls.Cast<Control>();
                            // Each control's Enabled state is recorded before locking, so the
                            // finally block restores controls that were already disabled to
                            // disabled rather than enabling everything.
                            enabledBeforeSave = source.ToDictionary((Control control) => control, (Control control) => control.Enabled);
                            foreach (Control item in enabledBeforeSave.Keys)
                            {
                                item.Enabled = false;
                            }
                            // The assignment happens after the lock so the dialog cannot start
                            // another edit against the new settings while the save runs.
                            scope.form._settings = next;
                        }
                    }

                    if (proceed)
                    {
                        try
                        {
                            TaskAwaiter awaiter;
                            if (state != 0)
                            {
                                awaiter = scope.form._dataStore.SaveSettingsAsync(next).GetAwaiter();
                                if (!awaiter.IsCompleted)
                                {
                                    // The state is set to 0 before suspending, so the finally
                                    // block below skips its unlock while the method is only
                                    // pausing. The unlock runs only once state is negative, after
                                    // resumption or completion.
                                    state = (machineState = 0);
                                    saveAwaiter = awaiter;
                                    builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                    return;
                                }
                            }
                            else
                            {
                                awaiter = saveAwaiter;
                                saveAwaiter = default(TaskAwaiter);
                                state = (machineState = -1);
                            }
                            awaiter.GetResult();
                            // The save succeeds only if the dialog is still current and nobody
                            // replaced _settings during the await. A completed write that a later
                            // change superseded reports false.
                            result = scope.IsCurrent() && ReferenceEquals(scope.form._settings, next);
                        }
                        catch (Exception)
                        {
                            // On failure, the previous settings are put back only when ours are
                            // still the live ones. The failure is announced only when the dialog
                            // is also still current.
                            bool ours = ReferenceEquals(scope.form._settings, next);
                            if (ours)
                            {
                                scope.form._settings = previousSettings;
                            }
                            // The non-short-circuit & evaluates IsCurrent() even when ours is false. The
                            // result matches && here.
                            if (scope.IsCurrent() & ours)
                            {
                                scope.form.Announce(failure);
                            }
                            result = false;
                        }
                        finally
                        {
                            if (state < 0)
                            {
                                scope.savingSettings = false;
                                // Controls are re-enabled only while the dialog is current, and
                                // disposed controls are skipped because setting Enabled on them
                                // would throw.
                                if (scope.IsCurrent())
                                {
                                    foreach (KeyValuePair<Control, bool> current in enabledBeforeSave)
                                    {
                                        if (!current.Key.IsDisposed)
                                        {
                                            current.Key.Enabled = current.Value;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    machineState = -2;
                    previousSettings = null;
                    enabledBeforeSave = null;
                    builder.SetException(exception);
                    return;
                }
                // The captured settings and the control map are cleared on completion so the
                // finished state machine keeps no references to them.
                machineState = -2;
                previousSettings = null;
                enabledBeforeSave = null;
                builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }
    }

    // Repeat: the download-folder dialog's closure; the dialog built is .SettingsDialog ShowDownloadDirectoryDialog.
#if NEVER_DEFINED_REPEAT
    /// <summary>
    /// This holds the state for the download-folder dialog. Every asynchronous step re-checks
    /// IsCurrent after resuming, because the dialog, the form, the account or the request may have
    /// changed while work ran on the thread pool.
    /// </summary>
    private sealed class DownloadFolderDialogState
    {
        public bool closed;
        public WinFormsMainForm mainForm;
        public Form owner;
        public CommandKeyForm dialog;
        public int account;
        public string username;
        public Func<bool> currentRequest;
        public bool busy;
        public Button choose;
        public Button create;
        public Button ok;
        public Label status;
        public TextBox path;
        public string selected;

        /// <summary>
        /// The dialog counts as current only while nothing is closing or disposed, the login
        /// generation and the username (compared case-insensitively, with a null session treated as
        /// "") are unchanged, and the optional caller check passes. A null currentRequest counts as
        /// true.
        /// </summary>
        internal bool IsCurrent() => !closed && !mainForm._appClosing && !mainForm.IsDisposed && !mainForm.Disposing && !owner.IsDisposed && !owner.Disposing && !dialog.IsDisposed && !dialog.Disposing && account == Volatile.Read(in mainForm._accountLoginGeneration) && string.Equals(username, mainForm._userSession?.Username ?? "", StringComparison.OrdinalIgnoreCase) && (currentRequest?.Invoke() ?? true);

        internal void OnDialogClosed(object sender, FormClosedEventArgs e) => closed = true;

        internal async Task RunDirectoryTaskAsync(Func<string> work, Action<string> apply, string failure)
        {
            // The busy flag serialises the choose, create, OK and verify actions. A second click
            // while one is running is ignored rather than queued.
            if (busy || !IsCurrent())
            {
                return;
            }
            busy = true;
            choose.Enabled = create.Enabled = ok.Enabled = false;
            status.Text = "正在检查下载目录，请稍候。";
            try
            {
                try
                {
                    // The directory work runs off the UI thread. Both result and failure are
                    // applied only if the dialog is still current afterwards, so a stale result
                    // never writes to a closed dialog.
                    string result = await Task.Run(work);
                    if (IsCurrent())
                    {
                        status.Text = "选好文件夹后点“确定”。新下载会用这里，旧文件不会搬动。";
                        apply(result);
                    }
                }
                catch (Exception ex)
                {
                    if (IsCurrent())
                    {
                        status.Text = failure + ex.Message;
                        mainForm.Announce(status.Text);
                    }
                }
            }
            finally
            {
                // busy is always cleared, but the buttons are re-enabled only for a current dialog
                // to avoid touching disposed controls.
                busy = false;
                if (IsCurrent())
                {
                    choose.Enabled = create.Enabled = ok.Enabled = true;
                }
            }
        }

        internal async void OnChooseClick(object sender, EventArgs e)
        {
            // The path text is read on the UI thread before Task.Run, because the work delegate
            // must not access controls.
            string requested = path.Text;
            await RunDirectoryTaskAsync(() => Directory.Exists(requested) ? requested : DefaultDownloadRootDir(), BrowseFrom, "目录检查失败：");
        }

        internal void BrowseFrom(string directory)
        {
            using FolderBrowserDialog folder = new()
            {
                Description = "选择好追下载目录",
                SelectedPath = directory,
                ShowNewFolderButton = false
            };
            // IsCurrent is re-checked after the modal browser returns, since the dialog may have
            // been invalidated while it was open.
            if (folder.ShowDialog(dialog) == DialogResult.OK && IsCurrent() && !string.IsNullOrWhiteSpace(folder.SelectedPath))
            {
                path.Text = folder.SelectedPath.Trim();
                mainForm.Announce("下载目录已选择：" + path.Text);
            }
        }

        internal async void OnCreateClick(object sender, EventArgs e)
        {
            if (busy || !IsCurrent())
            {
                return;
            }
            string folderName = mainForm.PromptNewDownloadFolderName(dialog);
            if (!IsCurrent() || string.IsNullOrWhiteSpace(folderName))
            {
                return;
            }
            folderName = folderName.Trim();
            // The name must be a single path segment. "." and "..", separators and invalid
            // file-name characters are rejected so that Path.Combine cannot escape or re-target
            // the root.
            if (folderName is "." or ".." ||
                folderName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                folderName.Contains(Path.DirectorySeparatorChar) ||
                folderName.Contains(Path.AltDirectorySeparatorChar))
            {
                ThemedMessageBox.Show(dialog, "文件夹名称不能包含路径分隔符或非法字符。", "新建文件夹", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                return;
            }
            string requested = path.Text;
            await RunDirectoryTaskAsync(() =>
            {
                // A missing or typed-in nonexistent root falls back to the default root, which is
                // created first, so the new folder always has an existing parent.
                string root = Directory.Exists(requested) ? requested : DefaultDownloadRootDir();
                Directory.CreateDirectory(root);
                string created = Path.Combine(root, folderName);
                Directory.CreateDirectory(created);
                return created;
            }, OnFolderCreated, "新建文件夹失败：");
        }

        internal void OnFolderCreated(string created)
        {
            path.Text = created;
            mainForm.Announce("已新建并选择下载目录：" + created);
        }

        internal async void OnOkClick(object sender, EventArgs e)
        {
            string requested = path.Text;
            // The dialog closes with OK only after ValidateRoot accepts the path. Any exception it
            // throws is shown as "路径无法使用：" plus its message, and the dialog stays open.
            await RunDirectoryTaskAsync(() => DownloadPathPolicy.ValidateRoot(requested), value =>
            {
                selected = value;
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            }, "路径无法使用：");
        }

        internal bool HandleDialogKey(Keys keys) => WinFormsMainForm.CloseDialogOnEscape(dialog, keys);

        internal async void VerifyPathAndFocus(object sender, EventArgs e)
        {
            string requested = path.Text;
            await RunDirectoryTaskAsync(() => Directory.Exists(requested) ? requested : DefaultDownloadRootDir(), value => path.Text = value, "目录检查失败：");
            if (IsCurrent())
            {
                choose.Focus();
            }
        }
    }
#endif

    private sealed class ShortcutDialogState
    {
        public ListBox list;
        public WinFormsMainForm mainForm;
        public CommandKeyForm dialog;
        public Button edit;
        internal void RefreshList()
        {
            // The selection index is kept across the rebuild and clamped to the new count. For
            // example, index 7 with 5 items becomes 4, and -1 becomes 0.
            int selectedIndex = Math.Max(0, list.SelectedIndex);
            list.Items.Clear();
            foreach (ShortcutDefinition shortcutDefinition in ShortcutDefinitions)
            {
                list.Items.Add(new ShortcutListItem(shortcutDefinition, mainForm.ShortcutRowText(shortcutDefinition)));
            }
            if (list.Items.Count > 0)
            {
                list.SelectedIndex = Math.Min(selectedIndex, list.Items.Count - 1);
            }
        }
        internal ShortcutDefinition SelectedDefinition() => (list.SelectedItem as ShortcutListItem)?.Definition;
        internal void OnEditClick(object sender, EventArgs e)
        {
            ShortcutDefinition selectedShortcut = SelectedDefinition();
            if (selectedShortcut == null)
            {
                mainForm.Announce("请先选择一个功能。");
                return;
            }
            if (!selectedShortcut.Editable)
            {
                mainForm.Announce(selectedShortcut.Name + " 是固定默认快捷键，不能修改。");
                return;
            }
            mainForm.ShowShortcutCaptureDialog(dialog, selectedShortcut);
            RefreshList();
            list.Focus();
        }
        internal void OnResetClick(object sender, EventArgs e)
        {
            ShortcutDefinition selectedShortcut = SelectedDefinition();
            if (selectedShortcut == null)
            {
                mainForm.Announce("请先选择一个功能。");
                return;
            }
            if (!selectedShortcut.Editable)
            {
                mainForm.Announce(selectedShortcut.Name + " 是固定默认快捷键，不能恢复或修改。");
                return;
            }
            mainForm.ResetShortcut(selectedShortcut.Id);
            RefreshList();
            mainForm.Announce("已恢复默认：" + selectedShortcut.Name + "，" + ShortcutDisplay(selectedShortcut.DefaultKeys) + "。");
            list.Focus();
        }
        internal void OnCloseClick(object sender, EventArgs e) => dialog.Close();
        internal void OnListActivated(object sender, EventArgs e) => edit.PerformClick();
        internal bool HandleDialogKey(Keys keys)
        {
            if (WinFormsMainForm.CloseDialogOnEscape(dialog, keys))
            {
                return true;
            }
            // Backspace closes the dialog only when the list is not focused, so the key is left
            // alone while the list has focus.
            if (keys == Keys.Back && !list.Focused)
            {
                dialog.Close();
                return true;
            }
            return false;
        }
        internal void FocusList(object sender, EventArgs e) => list.Focus();
    }

    // The music TTS request and watch are SpeakMusicAnalysisAsync's (.MusicAnalysis).
    private sealed class MusicTtsRequestState
    {
        public WinFormsMainForm mainForm;
        public Action<string> onFailure;
        public string text;
        public string title;
        internal void ReportFailure(string message)
        {
            mainForm.Announce(message);
            onFailure?.Invoke(message);
        }
        internal Task<MusicTtsAudioResult> GenerateAudioAsync(UserSession current, CancellationToken cancellation)
        {
            return mainForm._apiClient.GenerateMusicTtsAudioAsync(current, text, title, cancellation);
        }
    }

    private sealed class MusicTtsPlaybackWatch
    {
        public WinFormsMainForm mainForm;
        public string alias;

        internal async Task WatchPlaybackAsync()
        {
            // Polling is capped at 20 minutes, checking every 2 seconds, so a playback that never
            // reports "stopped" cannot keep the loop alive indefinitely.
            DateTime deadline = DateTime.UtcNow.AddMinutes(20.0);
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(TimeSpan.FromSeconds(2.0)).ConfigureAwait(continueOnCapturedContext: false);
                // The loop exits as soon as another playback replaces this alias, so an older
                // watcher never stops a newer track.
                if (mainForm._musicTtsAlias != alias)
                {
                    return;
                }
                if (WinFormsMainForm.MciStatus(alias, "mode").Equals("stopped", StringComparison.OrdinalIgnoreCase))
                {
                    // The watcher continues off the UI thread because of ConfigureAwait(false), so
                    // the stop is marshalled back. StopIfCurrent re-checks the alias because it
                    // may have changed before the UI callback runs.
                    mainForm.RunOnUi(StopIfCurrent);
                    return;
                }
            }
        }

        internal void StopIfCurrent()
        {
            if (mainForm._musicTtsAlias == alias)
            {
                mainForm.StopMusicAnalysisSpeech();
            }
        }
    }

    // Not built yet: the download-root request check has no caller among the built members (it enters
    // with its area's callers). DiagnosticOwnerState and DiagnosticUpload repeat the automatic diagnostic upload built
    // as .Settings UploadAutomaticDiagnosticLogAsync (DiagnosticUpload.UploadStateMachine has no body).
#if NEVER_DEFINED_REPEAT

    private sealed class DownloadRootRequestState
    {
        public WinFormsMainForm mainForm;
        public int account;
        public string username;
        public AppSettings expected;
        public Func<bool> currentRequest;
        /// <summary>
        /// The request stays current only while no download is running and the three
        /// download-related settings still equal the values captured in expected. A change to any
        /// of them makes the pending result stale.
        /// </summary>
        internal bool IsCurrent() => !mainForm._appClosing && !mainForm.IsDisposed && !mainForm.Disposing && account == Volatile.Read(in mainForm._accountLoginGeneration) && !mainForm._downloadRunning && string.Equals(username, mainForm._userSession?.Username ?? "", StringComparison.OrdinalIgnoreCase) && mainForm._settings.DownloadRootDir == expected.DownloadRootDir && mainForm._settings.DownloadRootDirConfirmed == expected.DownloadRootDirConfirmed && mainForm._settings.MusicDownloadOrganization == expected.MusicDownloadOrganization && (currentRequest?.Invoke() ?? true);
    }

    private sealed class DiagnosticOwnerState
    {
        public WinFormsMainForm mainForm;
        public UserSession owner;
        public int generation;
        public string marker;
        internal bool IsOwnerCurrent() => mainForm.IsAutomaticDiagnosticOwnerCurrent(owner, generation);
        internal (string marker, LocalDataStore.DiagnosticBatch? batch) ReadBatch()
        {
            if (!IsOwnerCurrent())
            {
                // When the owner is no longer current, this returns an empty marker and a null
                // batch, and nothing is read from the store.
                return ("", (LocalDataStore.DiagnosticBatch)null);
            }
            string current = mainForm._dataStore.LoadAutomaticDiagnosticMarker(owner.Username);
            // A batch is limited to 65536, the limit passed to ReadAutomaticDiagnosticBatch. It is
            // read from the stored cursor under the marker loaded here, and that marker is
            // returned so later checks compare against it.
            return (current, mainForm._dataStore.ReadAutomaticDiagnosticBatch(current, mainForm._dataStore.LoadAutomaticDiagnosticCursorText(owner.Username), 65536));
        }
        internal Task<bool> IsMarkerCurrentAsync() => LocalDataStore.QueueDiagnosticIo(() => IsOwnerCurrent() && mainForm._dataStore.LoadAutomaticDiagnosticMarker(owner.Username).Equals(marker, StringComparison.Ordinal));
        /// <summary>
        /// An empty marker counts as unchanged without reading the store, unlike
        /// IsMarkerCurrentAsync, which requires an exact ordinal match.
        /// </summary>
        internal bool IsMarkerUnchanged() => IsOwnerCurrent() && (marker.Length == 0 || mainForm._dataStore.LoadAutomaticDiagnosticMarker(owner.Username).Equals(marker, StringComparison.Ordinal));
    }

    private sealed partial class DiagnosticUpload
    {
        public UserSession receiptSession;
        public LocalDataStore.DiagnosticBatch batch;
        public DiagnosticOwnerState ownerState;
        public Func<bool>? receiptCheck;

        [AsyncStateMachine(typeof(UploadStateMachine))]
        internal Task<DiagnosticUploadResult> UploadAsync(UserSession current, CancellationToken cancellation)
        {
            UploadStateMachine stateMachine = default;
            stateMachine.builder = AsyncTaskMethodBuilder<DiagnosticUploadResult>.Create();
            stateMachine.upload = this;
            stateMachine.current = current;
            stateMachine.cancellation = cancellation;
            stateMachine.state = -1;
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }
        /// <summary>
        /// The receipt check delegate is created once and cached, then passed so the store can
        /// confirm the owner and session are still current when it acknowledges.
        /// </summary>
        internal bool Acknowledge() => ownerState.mainForm._dataStore.AcknowledgeAutomaticDiagnosticUpload(batch, ownerState.owner.Username, ownerState.marker, receiptCheck ?? (receiptCheck = IsReceiptCurrent));
        internal bool IsReceiptCurrent() => ownerState.IsOwnerCurrent() && ownerState.mainForm.IsCurrentUserSession(receiptSession);

        [StructLayout(LayoutKind.Auto)]
        internal partial struct UploadStateMachine : IAsyncStateMachine
        {
            public int state;
            public AsyncTaskMethodBuilder<DiagnosticUploadResult> builder;
            public DiagnosticUpload upload;
            public UserSession current;
            public CancellationToken cancellation;
            private TaskAwaiter<bool> markerCheckAwaiter;
            private TaskAwaiter<DiagnosticUploadResult> uploadAwaiter;
        }
    }
#endif
}

/*
 * A Windows Forms window that drives a ClockTimerRuntime. A left list switches between three
 * sections: timing, statistics and settings. Render rebuilds the chosen section from scratch
 * inside the scrolling body panel. A 500 ms WinForms timer calls UpdateTimer, which polls the
 * runtime and store, keeps the project and mode boxes in step with the store catalog, refreshes
 * the live display and buttons, and reloads statistics when their inputs change. User actions go
 * through Action for synchronous store calls or StoreAction for awaited ones, and both report
 * exceptions in the shared error label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace RenlaBex
{
    /// <summary>
    /// Holds no timing model of its own beyond view preferences and cached text; the store is read
    /// again on every render and tick, so the controls show what the store holds.
    /// </summary>
    internal sealed class ClockTimerForm : CommandKeyForm
    {
        /// <summary>
        /// Source of Store, Busy, Retired, Error and the status texts; handlers that change the
        /// store check Retired first and do nothing once it is set.
        /// </summary>
        private readonly ClockTimerRuntime timer;
        /// <summary>
        /// Invoked directly by the first button of the settings section.
        /// </summary>
        private readonly Action chime;
        /// <summary>
        /// When null, the settings section leaves out the shortcut button.
        /// </summary>
        private readonly Action<Form>? shortcutSettings;
        /// <summary>
        /// Consulted first in ProcessCmdKey; returning true consumes the key before the base form
        /// sees it.
        /// </summary>
        private readonly Func<Keys, bool>? shortcutKey;
        /// <summary>
        /// One label per sound slot, in the same order as Store.Sounds; filled only while the
        /// settings section is built, so UpdateTimer skips null entries elsewhere.
        /// </summary>
        private readonly Label[] soundNotes = new Label[3];
        /// <summary>
        /// Re-entrancy guard: a second stop request while the confirmation dialog is open returns
        /// at once.
        /// </summary>
        private bool stopConfirming;
        /// <summary>
        /// Record equality compares Id and Text, which lets ApplyRows skip a list update through
        /// SequenceEqual; ToString makes the list box show Text.
        /// </summary>
        private sealed record HistoryRow(string Id, string Text)
        {
            public override string ToString()
            {
                return Text;
            }
        }
        /// <summary>
        /// Index 0 is timing, 1 statistics and 2 settings; the Items order must match the branches
        /// in Render and the index checks in UpdateTimer.
        /// </summary>
        private readonly ListBox navigation = new() { Dock = DockStyle.Left, AccessibleName = "", TabIndex = 0, IntegralHeight = false };
        private readonly FlowLayoutPanel body = new()
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            TabIndex = 1,
            Padding = new Padding(12),
        };
        /// <summary>
        /// Ticks every 500 ms on the UI thread and drives UpdateTimer.
        /// </summary>
        private readonly System.Windows.Forms.Timer refresh = new() { Interval = 500 };
        /// <summary>
        /// This and the control fields below are set by Render for the current section and reset to
        /// null before rebuilding, so only controls of the shown section are touched.
        /// </summary>
        private PresentationComboBox? projects;
        private PresentationComboBox? mode;
        private Label? live;
        private Label? error;
        private Label? speechState;
        private Label? syncState;
        private Button? start;
        private Button? pause;
        /// <summary>
        /// This flag and quickMinutes are restored from Store.ViewChoice and written back through
        /// Store.SelectUi.
        /// </summary>
        private bool quickEntry;
        /// <summary>
        /// Text typed into the quick duration box, kept so it survives a re-render; it is parsed
        /// only when timing starts.
        /// </summary>
        private string quickDuration = "";
        private bool quickMinutes;
        /// <summary>
        /// Id of the last run seen; once no run is current, a non-empty value makes the live label
        /// say the run ended instead of not started.
        /// </summary>
        private string runId = "";
        /// <summary>
        /// True while code fills or changes controls; the project and mode handlers check it so
        /// that selections made by code are not written back to the store.
        /// </summary>
        private bool building;
        /// <summary>
        /// Section last built; UpdateTimer stops early when the navigation index moved but the
        /// deferred Render has not run yet.
        /// </summary>
        private int renderedSection = -1;
        /// <summary>
        /// TickCount64 value of the last sync request; spaces requests at least 10 000 ms apart.
        /// </summary>
        private long lastSyncPoll;
        /// <summary>
        /// Set to LoadStatistics only while the statistics section is built; Render clears it.
        /// </summary>
        private Action? refreshStatistics;
        /// <summary>
        /// The latest statistics load; UpdateTimer starts an automatic reload only after it
        /// completes, so ticks do not keep cancelling and restarting a load.
        /// </summary>
        private Task statisticsWork = Task.CompletedTask;
        /// <summary>
        /// Belongs to the latest load only; each new load, Render and Dispose cancel it.
        /// </summary>
        private CancellationTokenSource? statisticsCancellation;
        /// <summary>
        /// This count, statisticsDay and statisticsZone record the inputs of the last load; a
        /// change in any of them makes UpdateTimer reload.
        /// </summary>
        private int historyCount;
        /// <summary>
        /// Index into ClockTimerDateFilter.Labels; 5 selects the custom date range.
        /// </summary>
        private int statisticsScope;
        /// <summary>
        /// Starts as today's date in yyyy-MM-dd using the invariant culture, and keeps the typed
        /// text across re-renders.
        /// </summary>
        private string statisticsStart = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        private string statisticsEnd = "";
        /// <summary>
        /// Range from the last valid query; null until one succeeds or after a failed one.
        /// </summary>
        private ClockTimerDateRange? customDates;
        private DateTime statisticsDay;
        private string statisticsZone = "";
        /// <summary>
        /// Per-slot counters incremented on each pick or reset; an awaited continuation compares
        /// them with its captured value and gives up once a newer action has started.
        /// </summary>
        private readonly int[] soundVersions = new int[3];
        /// <summary>
        /// Defers Render so several quick navigation changes lead to one rebuild; ProcessCmdKey
        /// flushes it on Tab.
        /// </summary>
        private readonly DeferredUiWork navigationRefresh;
        /// <summary>
        /// Convenience overload with no shortcut hooks, which hides the shortcut button and passes
        /// every key to the base form.
        /// </summary>
        internal ClockTimerForm(ClockTimerRuntime timer, Action chime)
            : this(timer, chime, null, null)
        {
        }
        internal ClockTimerForm(ClockTimerRuntime timer, Action chime,
            Action<Form>? shortcutSettings, Func<Keys, bool>? shortcutKey)
        {
            this.shortcutSettings = shortcutSettings;
            this.shortcutKey = shortcutKey;
            this.timer = timer;
            this.chime = chime;
            navigationRefresh = new DeferredUiWork(this);
            (int navigationIndex, quickEntry, quickMinutes) = timer.Store.ViewChoice;
            Text = "好追时钟";
            Width = 900;
            Height = 690;
            MinimumSize = new Size(640, 450);
            StartPosition = FormStartPosition.CenterParent;
            TableLayoutPanel shell = new()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
            };
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170f));
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Button back = new() { Text = "返回", AutoSize = true, Dock = DockStyle.Left, TabIndex = 2 };
            back.Click += (_, _) => Close();
            CancelButton = back;
            shell.Controls.Add(back, 0, 0);
            shell.Controls.Add(new Label
            {
                Text = "好追时钟",
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold),
                Padding = new Padding(12),
            }, 1, 0);
            shell.Controls.Add(navigation, 0, 1);
            shell.Controls.Add(body, 1, 1);
            Controls.Add(shell);
            navigation.Items.AddRange(new object[] { "计时", "计时统计", "设置" });
            // Set before the handler is attached, so the restored index is not written back to the
            // store; the first Render is posted explicitly below.
            navigation.SelectedIndex = navigationIndex;
            navigation.SelectedIndexChanged += (_, _) =>
            {
                // The store write goes through Action so that a failure shows in the error label,
                // and the rebuild is posted even when it fails.
                if (!timer.Retired && !IsDisposed)
                {
                    Action(() => timer.Store.SelectUi(
                        navigation.SelectedIndex, null, null));
                }
                navigationRefresh.Post(Render);
            };
            navigationRefresh.Post(Render);
            Shown += (_, _) => navigation.Focus();
            refresh.Tick += (_, _) => UpdateTimer();
            refresh.Start();
            // Stops ticks once the window closes so UpdateTimer does not run against closed
            // controls; Dispose repeats the stop and the dispose.
            FormClosed += (_, _) => { refresh.Stop(); refresh.Dispose(); };
        }
        /// <summary>
        /// Adds an auto-sized label that wraps at 570 px; a MaximumSize height of 0 leaves the
        /// height unbounded.
        /// </summary>
        private static Label LabelIn(FlowLayoutPanel parent, string text)
        {
            Label label = new()
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(570, 0),
                Margin = new Padding(3, 8, 3, 4),
            };
            parent.Controls.Add(label);
            return label;
        }
        /// <summary>
        /// TabIndex is the parent's control count before the add, so the tab order follows creation
        /// order within that panel.
        /// </summary>
        private static Button ButtonIn(FlowLayoutPanel parent, string text, Action action)
        {
            Button button = new()
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(220, 38),
                TabIndex = parent.Controls.Count,
            };
            parent.Controls.Add(button);
            button.Click += (_, _) => action();
            return button;
        }
        /// <summary>
        /// Runs synchronous store work; on success it clears the error label and refreshes at once,
        /// and on an exception it shows the message and skips the refresh. When no error label
        /// exists yet, the message is dropped.
        /// </summary>
        private void Action(Action work)
        {
            try
            {
                work();
                if (error is not null)
                    error.Text = "";
                UpdateTimer();
            }
            catch (Exception ex)
            {
                if (error is not null)
                    error.Text = ex.Message;
            }
        }
        /// <summary>
        /// Async void so it can be used from event handlers, with every exception handled inside.
        /// The work is started before UpdateTimer so the buttons already show Busy while the task
        /// is awaited.
        /// </summary>
        private async void StoreAction(Func<Task> work)
        {
            if (IsDisposed || timer.Retired)
                return;
            // The label is captured before awaiting; if Render replaced it meanwhile, the outcome
            // is not written into the new section's label.
            Label? display = error;
            try
            {
                Task update = work();
                UpdateTimer();
                await update;
                if (!IsDisposed && !timer.Retired && ReferenceEquals(error, display) && error is not null)
                    error.Text = "";
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Cancellation is swallowed above, so a cancelled task shows no message; other
                // failures show their message if the same section is still shown.
                if (!IsDisposed && ReferenceEquals(error, display) && error is not null)
                    error.Text = ex.Message;
            }
            finally
            {
                // Refreshes after success or failure so the buttons drop the Busy state.
                if (!IsDisposed && !timer.Retired)
                    UpdateTimer();
            }
        }
        /// <summary>
        /// Cancels any pending statistics load first, so a late result cannot write into controls
        /// that are about to be disposed. The old controls are disposed explicitly and then removed
        /// from body.
        /// </summary>
        private void Render()
        {
            statisticsCancellation?.Cancel();
            building = true;
            body.SuspendLayout();
            try
            {
                // Recorded before building so UpdateTimer's early return uses the section being
                // built.
                renderedSection = navigation.SelectedIndex;
                refreshStatistics = null;
                // The copy is needed because disposing a control removes it from the collection
                // being iterated.
                foreach (Control item in body.Controls.Cast<Control>().ToArray())
                    item.Dispose();
                body.Controls.Clear();
                projects = mode = null;
                live = null;
                speechState = null;
                Array.Clear(soundNotes, 0, soundNotes.Length);
                // The error and sync labels head every section, so the shared error label always
                // exists after a render.
                error = LabelIn(body, "");
                error.AccessibleName = "计时操作结果";
                syncState = LabelIn(body, timer.SyncStatus);
                syncState.AccessibleName = "时钟同步状态";
                if (navigation.SelectedIndex == 0)
                    RenderTimer();
                else if (navigation.SelectedIndex == 1)
                    RenderStatistics();
                else
                    RenderSettings();
            }
            finally
            {
                building = false;
                body.ResumeLayout();
            }
            // Runs after building is reset so the new section gets its first live values at once.
            UpdateTimer();
        }
        /// <summary>
        /// The mask keeps the low 16 bits (the key code), so Tab matches with or without Shift;
        /// flushing the pending Render lets Tab move into the newly built section instead of the
        /// old one.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (((int)keyData & 0xFFFF) == (int)Keys.Tab)
                navigationRefresh.Flush();
            if (shortcutKey?.Invoke(keyData) == true)
                return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                statisticsCancellation?.Cancel();
                statisticsCancellation?.Dispose();
                refresh.Stop();
                refresh.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Builds both the project panel and the quick countdown panel every time and toggles their
        /// visibility, so switching the entry mode does not need a re-render.
        /// </summary>
        private void RenderTimer()
        {
            (ClockTimerProject[] Projects, string Selected, bool Direction) state = timer.Store.Catalog;
            LabelIn(body, "选择计时方式");
            PresentationComboBox entry = new()
            {
                Width = 300,
                DropDownStyle = ComboBoxStyle.DropDownList,
                AccessibleName = "选择计时方式",
                TabIndex = 0,
            };
            entry.Items.AddRange(new object[] { "按添加项目计时", "快速倒计时" });
            entry.SelectedIndex = quickEntry ? 1 : 0;
            body.Controls.Add(entry);
            FlowLayoutPanel projectPanel = new()
            {
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                TabIndex = 1,
            };
            FlowLayoutPanel quickPanel = new()
            {
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                TabIndex = 2,
            };
            body.Controls.Add(projectPanel);
            body.Controls.Add(quickPanel);
            projectPanel.Visible = !quickEntry;
            quickPanel.Visible = quickEntry;
            // SelectUi runs first inside Action, so if it throws, quickEntry and the panel
            // visibility stay as they were.
            entry.SelectedIndexChanged += (_, _) =>
            {
                if (timer.Retired || IsDisposed)
                    return;
                Action(() =>
                {
                    timer.Store.SelectUi(null, entry.SelectedIndex == 1, null);
                    quickEntry = entry.SelectedIndex == 1;
                    projectPanel.Visible = !quickEntry;
                    quickPanel.Visible = quickEntry;
                });
            };
            LabelIn(quickPanel, "倒计时单位");
            PresentationComboBox unit = new()
            {
                Width = 220,
                DropDownStyle = ComboBoxStyle.DropDownList,
                AccessibleName = "倒计时单位",
                TabIndex = 0,
            };
            unit.Items.AddRange(new object[] { "按秒", "按分钟" });
            unit.SelectedIndex = quickMinutes ? 1 : 0;
            quickPanel.Controls.Add(unit);
            Label durationLabel = LabelIn(quickPanel, quickMinutes ? "倒计时时长（分钟）" : "倒计时时长（秒）");
            TextBox duration = new() { Width = 220, Text = quickDuration, AccessibleName = durationLabel.Text, TabIndex = 1 };
            // Stored on every keystroke and not validated here; ClockTimerPolicy.QuickDuration
            // parses it when timing starts.
            duration.TextChanged += (_, _) => quickDuration = duration.Text;
            quickPanel.Controls.Add(duration);
            // The store write is wrapped in Action, but quickMinutes and both labels are updated
            // after it whether or not that write threw.
            unit.SelectedIndexChanged += (_, _) =>
            {
                if (timer.Retired || IsDisposed)
                    return;
                Action(() => timer.Store.SelectUi(null, null, unit.SelectedIndex == 1));
                quickMinutes = unit.SelectedIndex == 1;
                durationLabel.Text = quickMinutes ? "倒计时时长（分钟）" : "倒计时时长（秒）";
                duration.AccessibleName = durationLabel.Text;
            };
            LabelIn(quickPanel, "选择按秒，输入1就是1秒；选择按分钟，输入1就是1分钟。只填数字，单位只影响下一次开始。无需新增项目，支持暂停和后台提醒，结束后保留计时记录。");
            LabelIn(projectPanel, "计时项目");
            projects = new PresentationComboBox
            {
                Width = 450,
                DropDownStyle = ComboBoxStyle.DropDownList,
                AccessibleName = "计时项目",
                TabIndex = 0,
            };
            // Items are the project objects themselves, so SelectedItem gives the project and the
            // shown text comes from its ToString.
            projects.Items.AddRange(state.Projects.Cast<object>().ToArray());
            projectPanel.Controls.Add(projects);
            if (projects.Items.Count > 0)
            {
                // Falls back to the first project when the stored selection is not found:
                // FindIndex returns -1 and Math.Max turns it into 0.
                projects.SelectedIndex = Math.Max(0,
                    Array.FindIndex(state.Projects, p => p.Id == state.Selected));
            }
            else
            {
                LabelIn(projectPanel, "尚无计时项目，请先添加项目。");
            }
            projects.SelectedIndexChanged += (_, _) =>
            {
                // The building check ignores the changes that UpdateTimer makes while re-syncing
                // the list.
                if (building || projects.SelectedItem is not ClockTimerProject project)
                    return;
                Action(() => timer.Store.Select(project.Id, null));
            };
            LabelIn(projectPanel, "计时方式");
            mode = new PresentationComboBox
            {
                Width = 220,
                DropDownStyle = ComboBoxStyle.DropDownList,
                AccessibleName = "计时方式",
                TabIndex = 1,
            };
            mode.Items.AddRange(new object[] { "正计时", "倒计时" });
            mode.SelectedIndex = state.Direction ? 1 : 0;
            projectPanel.Controls.Add(mode);
            mode.SelectedIndexChanged += (_, _) =>
            {
                if (!building)
                    Action(() => timer.Store.Select(null, mode.SelectedIndex == 1));
            };
            // Edit with null opens the add dialog.
            ButtonIn(projectPanel, "添加计时项目", () => Edit(null));
            live = LabelIn(body, "尚未开始计时");
            live.Font = new Font(Font.FontFamily, Font.Size + 8f);
            live.AccessibleName = "当前计时";
            // The start button doubles as stop: with a current run it opens the stop confirmation
            // instead of starting. Without projects in project mode it opens the add dialog. A
            // parse error from QuickDuration reaches the error label through StoreAction.
            start = ButtonIn(body, "开始计时", () => StoreAction(async () =>
            {
                if (timer.Busy) return;
                if (timer.Store.Current is not null)
                {
                    ConfirmStop();
                    return;
                }
                if (quickEntry)
                    await timer.StartQuick(
                        ClockTimerPolicy.QuickDuration(quickDuration, quickMinutes)
                            .ToString(CultureInfo.InvariantCulture));
                else if (projects.SelectedItem is ClockTimerProject project)
                    await timer.Start(project, mode.SelectedIndex == 1);
                else
                    Edit(null);
            }));
            // The tab index is overridden after ButtonIn, which assigned body's control count.
            start.TabIndex = 3;
            // The label switches to "continue" in UpdateTimer while the run is paused, and the
            // button stays disabled without a current run.
            pause = ButtonIn(body, "暂停计时", () => StoreAction(timer.Pause));
            pause.TabIndex = 4;
            ButtonIn(body, "播报剩余时间", timer.ReportStatus).TabIndex = 5;
            // The context menu is not a child control of the combo box, so the Disposed handler
            // below disposes it along with the box.
            DialogContextMenu menu = new();
            menu.Items.Add("编辑所选项目", null, (_, _) =>
            {
                if (projects.SelectedItem is ClockTimerProject project)
                    Edit(project);
            });
            menu.Items.Add("删除所选项目", null, (_, _) =>
            {
                if (projects.SelectedItem is not ClockTimerProject project)
                    return;
                // Only the project list entry is removed. If the deleted project was selected, the
                // first remaining project becomes selected, or the selection becomes empty when
                // none remain.
                Confirm("删除计时项目", $"删除“{project.Name}”？正在计时的项目和历史记录保留。", () =>
                    StoreAction(async () =>
                    {
                        await timer.Change(current =>
                        {
                            current.Projects.RemoveAll(x => x.Id == project.Id);
                            if (current.Selected == project.Id)
                            {
                                current.Selected = current.Projects.FirstOrDefault()?.Id ?? "";
                            }
                        }, null);
                        // Rebuilds the section to show the shorter list, only when the window and
                        // runtime are still alive after the await.
                        if (!IsDisposed && !timer.Retired)
                            Render();
                    }));
            });
            projects.ContextMenuStrip = menu;
            projects.Disposed += (_, _) => menu.Dispose();
            LabelIn(body, "切换页面、返回主界面或最小化后继续计时。退出软件后记为中断。电脑休眠期间不能出声，唤醒后按实际已过时间更新，不补播旧提醒。不足5秒不播放五秒音效。");
        }
        /// <summary>
        /// Updates the sync, sound and speech texts before the section check, then returns early
        /// when a rebuild is pending. For example, at TickCount64 50 000 with the last poll at 38
        /// 000, the gap of 12 000 ms passes the check and a sync is requested.
        /// </summary>
        private void UpdateTimer()
        {
            if (Visible && Environment.TickCount64 - lastSyncPoll >= 10000)
            {
                lastSyncPoll = Environment.TickCount64;
                timer.RequestSync?.Invoke();
            }
            if (syncState is not null && syncState.Text != timer.SyncStatus)
                syncState.Text = timer.SyncStatus;
            if (navigation.SelectedIndex == 2)
            {
                string[] sounds = timer.Store.Sounds;
                for (int i = 0; i < soundNotes.Length; i++)
                {
                    // Entries are null outside the settings section, so this loop changes nothing
                    // there.
                    if (soundNotes[i] is Label note)
                    {
                        string text = SoundNote(sounds[i], i);
                        // Text is assigned only when it differs, so the 500 ms tick does not keep
                        // resetting the label text.
                        if (note.Text != text)
                            note.Text = text;
                    }
                }
            }
            if (speechState is not null && speechState.Text != timer.SpeechStatus)
                speechState.Text = timer.SpeechStatus;
            if (renderedSection != navigation.SelectedIndex)
                return;
            // An automatic reload needs a finished previous load and a change in history count,
            // calendar day or local time zone since the last load.
            if (!building && navigation.SelectedIndex == 1 && statisticsWork.IsCompleted
                && (timer.Store.HistoryCount != historyCount
                    || DateTime.Today != statisticsDay
                    || TimeZoneInfo.Local.Id != statisticsZone))
            {
                refreshStatistics?.Invoke();
            }
            // Everything below applies only to the built timing section.
            if (building || navigation.SelectedIndex != 0 || live is null)
                return;
            (ClockTimerProject[] state, string selection, bool direction) = timer.Store.Catalog;
            // Set so the SelectedIndex assignments below do not reach Store.Select through the
            // combo handlers.
            building = true;
            try
            {
                // The list is rebuilt only when the project sequence differs, so the tick does not
                // reset the box every 500 ms.
                if (!projects!.Items.Cast<ClockTimerProject>().SequenceEqual(state))
                {
                    projects.BeginUpdate();
                    try
                    {
                        projects.Items.Clear();
                        projects.Items.AddRange(state.Cast<object>().ToArray());
                        projects.SelectedIndex = Array.FindIndex(state,
                            p => p.Id == selection);
                    }
                    finally
                    {
                        projects.EndUpdate();
                    }
                }
                // -1 with no projects, otherwise the selected project or the first; with three
                // projects and an unknown selection the result is 0.
                int projectIndex = state.Length == 0 ? -1
                    : Math.Max(0, Array.FindIndex(state, p => p.Id == selection));
                if (projects.SelectedIndex != projectIndex)
                    projects.SelectedIndex = projectIndex;
                int modeIndex = direction ? 1 : 0;
                if (mode!.SelectedIndex != modeIndex)
                    mode.SelectedIndex = modeIndex;
            }
            finally
            {
                building = false;
            }
            ClockTimerRun? current = timer.Store.Current;
            // Shows the project name and the time from current.Display at the current tick, adding
            // a paused marker while paused.
            live.Text = current is null
                ? runId.Length > 0 ? "本次计时已结束，可查看计时统计。" : "尚未开始计时"
                : current.Project.Name + Environment.NewLine
                    + current.Display(Environment.TickCount64) + (current.Paused ? "，已暂停" : "");
            if (current is not null)
                runId = current.Id;
            // Start turns into stop while a run exists, and the mode box locks during a run, while
            // busy or after retirement.
            start!.Text = current is null ? "开始计时" : "停止";
            start.Enabled = !timer.Busy && !timer.Retired;
            pause!.Enabled = current is not null && !timer.Busy && !timer.Retired;
            pause.Text = current?.Paused == true ? "继续计时" : "暂停计时";
            projects.Enabled = true;
            mode!.Enabled = current is null && !timer.Busy && !timer.Retired;
            // A runtime error overwrites the label, a selection error overwrites that, and only
            // the specific selection failure message is cleared once the store reports no
            // selection error.
            if (timer.Error.Length > 0)
                error!.Text = timer.Error;
            if (timer.Store.SelectionError.Length > 0)
            {
                error!.Text = timer.Store.SelectionError;
            }
            else if (error!.Text == "计时选择保存失败，请重新选择后重试。")
            {
                error.Text = "";
            }
        }
        /// <summary>
        /// Adds a title label and a 460 px text box named by that title, with the tab index
        /// following the panel's control count.
        /// </summary>
        private static TextBox Field(FlowLayoutPanel parent, string title, string value)
        {
            LabelIn(parent, title);
            TextBox box = new()
            {
                Width = 460,
                Text = value,
                AccessibleName = title,
                TabIndex = parent.Controls.Count,
            };
            parent.Controls.Add(box);
            return box;
        }
        /// <summary>
        /// Shows a modal add or edit dialog. The closed flag tracks whether the dialog is gone, so
        /// the awaited save does not touch it afterwards. ClockTimerProject.Create runs before
        /// saving is set, so invalid input only shows its message and the button stays enabled.
        /// </summary>
        private void Edit(ClockTimerProject? old)
        {
            using CommandKeyForm page = new()
            {
                Text = old is null ? "添加计时项目" : "编辑计时项目",
                Width = 620,
                Height = 590,
                MinimumSize = new Size(530, 420),
                StartPosition = FormStartPosition.CenterParent,
            };
            FlowLayoutPanel form = new()
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(14),
            };
            page.Controls.Add(form);
            TextBox name = Field(form, "填写计时的项目名称", old?.Name ?? "");
            // Prefills minutes:seconds; for example 90 seconds gives 90/60 = 1 and 90%60 = 30, so
            // "1:30", and a new project starts at "30".
            TextBox duration = Field(form, "计时时长（按分钟填写，1秒至9999分钟，1秒填0:01）",
                old is null
                    ? "30"
                    : (old.Seconds / 60L).ToString() + ":" + (old.Seconds % 60L).ToString("00"));
            TextBox interval = Field(form, "每隔多少分钟提醒一次（1至9999分钟，填几就每隔几分钟提醒）",
                old?.Interval.ToString() ?? "1");
            TextBox commission = Field(form, "每次完成的提成金额（不需要就留空，最多填两位小数）",
                old is null || !old.HasCommission ? "" : ClockTimerPolicy.Money(old.Cents));
            Label problem = LabelIn(form, "");
            bool saving = false;
            bool closed = false;
            page.FormClosed += (_, _) => closed = true;
            Button? save = null;
            // The async lambda becomes an async void handler, so every exception is handled inside
            // it; saving blocks a second click during the await.
            save = ButtonIn(form, "保存项目", async () =>
            {
                if (saving || closed || timer.Retired)
                    return;
                try
                {
                    ClockTimerProject project = ClockTimerProject.Create(
                        old?.Id, name.Text, duration.Text, interval.Text, commission.Text);
                    saving = true;
                    save!.Enabled = false;
                    await timer.Change(current =>
                    {
                        // A missing id while editing means the project was deleted meanwhile; the
                        // thrown message reaches the problem label through the catch below.
                        int found = current.Projects.FindIndex(p => p.Id == project.Id);
                        if (found < 0)
                        {
                            if (old is not null)
                                throw new IOException("项目已删除，请返回后重新添加。");
                            current.Projects.Add(project);
                        }
                        else
                        {
                            current.Projects[found] = project;
                        }
                        // The saved project becomes the selection, so the rebuilt timing section
                        // shows it selected.
                        current.Selected = project.Id;
                    }, () => !closed && !page.IsDisposed);
                    if (!closed && !page.IsDisposed && !timer.Retired)
                    {
                        page.DialogResult = DialogResult.OK;
                        page.Close();
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    if (!closed && !page.IsDisposed)
                        problem.Text = ex.Message;
                }
                finally
                {
                    saving = false;
                    if (!closed && !page.IsDisposed)
                        save!.Enabled = true;
                }
            });
            page.CancelButton = ButtonIn(form, "返回", page.Close);
            page.Shown += (_, _) => name.Focus();
            // Only a successful save re-renders, so the list and selection reflect the store, then
            // focus moves to the project box.
            if (page.ShowDialog(this) == DialogResult.OK)
            {
                Render();
                projects?.Focus();
            }
        }
        /// <summary>
        /// Callable from outside the form; does nothing while a confirmation is already open or
        /// when no run is current.
        /// </summary>
        internal void ConfirmStop()
        {
            if (stopConfirming)
                return;
            stopConfirming = true;
            try
            {
                using CommandKeyForm? page = CreateStopConfirmation();
                if (page is not null)
                    page.ShowDialog(this);
            }
            finally
            {
                stopConfirming = false;
            }
        }
        /// <summary>
        /// Captures the current run when the dialog is created, so confirming stops that run id
        /// even if the store changed meanwhile; returns null with no run, and the caller disposes
        /// the dialog.
        /// </summary>
        internal CommandKeyForm? CreateStopConfirmation()
        {
            ClockTimerRun? run = timer.Store.Current;
            if (run is null)
                return null;
            return CreateConfirmation("停止计时",
                "确定停止本次计时吗？已计时的时长和记录会保留，可在计时统计查看。中途停止不计入完成次数和提成。",
                () => StoreAction(() => timer.Stop(run.Id)),
                "确认停止并保留记录");
        }
        /// <summary>
        /// Builds a small dialog with a message, a confirm button and a back button that is also
        /// the cancel button and gets focus. The caller owns and must dispose the returned form.
        /// </summary>
        private CommandKeyForm CreateConfirmation(string title, string message, Action accept,
            string? confirmLabel = null)
        {
            CommandKeyForm page = new()
            {
                Text = title,
                Width = 560,
                Height = 300,
                StartPosition = FormStartPosition.CenterParent,
            };
            FlowLayoutPanel form = new()
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(14),
            };
            page.Controls.Add(form);
            LabelIn(form, message).MaximumSize = new Size(480, 0);
            ButtonIn(form, confirmLabel ?? title, () =>
            {
                // accept runs after DialogResult is set and Close is called, still inside the
                // click handler.
                page.DialogResult = DialogResult.OK;
                page.Close();
                accept();
            });
            Button cancel = ButtonIn(form, "返回", page.Close);
            page.CancelButton = cancel;
            page.Shown += (_, _) => cancel.Focus();
            return page;
        }
        /// <summary>
        /// Shows the confirmation modally and disposes it once ShowDialog returns.
        /// </summary>
        private void Confirm(string title, string message, Action accept)
        {
            using CommandKeyForm page = CreateConfirmation(title, message, accept);
            page.ShowDialog(this);
        }
        /// <summary>
        /// Builds the scope picker, the custom date inputs and the record list, then defines
        /// LoadStatistics and starts the first load; scope index 5 shows the custom inputs.
        /// </summary>
        private void RenderStatistics()
        {
            Label total = LabelIn(body, "");
            total.AccessibleName = "计时汇总";
            LabelIn(body, "统计范围");
            PresentationComboBox scope = new()
            {
                Width = 300,
                DropDownStyle = ComboBoxStyle.DropDownList,
                AccessibleName = "统计范围",
                TabIndex = 0,
            };
            scope.Items.AddRange(ClockTimerDateFilter.Labels);
            scope.SelectedIndex = statisticsScope;
            body.Controls.Add(scope);
            FlowLayoutPanel custom = new()
            {
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                TabIndex = 1,
            };
            body.Controls.Add(custom);
            LabelIn(custom, "日期格式：yyyy-MM-dd；结束日期留空查询开始当天，填写起止日期可查询一段时间。");
            TextBox from = Field(custom, "开始日期", statisticsStart);
            TextBox to = Field(custom, "结束日期（可留空）", statisticsEnd);
            from.TextChanged += (_, _) => statisticsStart = from.Text;
            to.TextChanged += (_, _) => statisticsEnd = to.Text;
            // Starts with an empty handler; the query action is attached below, after
            // LoadStatistics exists.
            Button apply = ButtonIn(custom, "查询", delegate { });
            Label empty = LabelIn(body, "");
            PresentationListBox records = new() { Width = 540, Height = 340, AccessibleName = "计时记录", TabIndex = 2 };
            body.Controls.Add(records);
            // Keeps the selected and top visible row ids across a refresh. Row ids not found give
            // -1, so Math.Max picks row 0; for example, a selected id missing from the new rows
            // selects the first row.
            void ApplyRows(HistoryRow[] rows)
            {
                if (records.Items.Cast<HistoryRow>().SequenceEqual(rows))
                    return;
                string? selected = (records.SelectedItem as HistoryRow)?.Id;
                string? top = records.Items.Count == 0
                    ? null
                    : ((HistoryRow)records.Items[records.TopIndex]).Id;
                records.BeginUpdate();
                try
                {
                    DesktopListRefresh.UpdateRows(records, rows);
                    records.SelectedIndex = rows.Length == 0
                        ? -1
                        : Math.Max(0, Array.FindIndex(rows, r => r.Id == selected));
                    if (rows.Length > 0)
                    records.TopIndex = Math.Max(0,
                        Array.FindIndex(rows, r => r.Id == top));
                }
                finally
                {
                    records.EndUpdate();
                }
            }
            // Captures scope and custom range at call time, so later UI changes do not alter this
            // load; a newer call cancels it.
            void LoadStatistics()
            {
                statisticsCancellation?.Cancel();
                statisticsCancellation?.Dispose();
                CancellationTokenSource cancellation = statisticsCancellation = new CancellationTokenSource();
                CancellationToken token = cancellation.Token;
                int selectedScope = statisticsScope;
                ClockTimerDateRange? selectedDates = customDates;
                statisticsWork = Work();
                async Task Work()
                {
                    try
                    {
                        // The 120 ms delay lets rapid scope changes cancel each other before any
                        // reading is done.
                        await Task.Delay(120, token);
                        if (token.IsCancellationRequested || IsDisposed || records.IsDisposed
                            || navigation.SelectedIndex != 1)
                        {
                            return;
                        }
                        DateTime today = DateTime.Today;
                        TimeZoneInfo zone = TimeZoneInfo.Local;
                        // The inputs are recorded before the range check, so an empty custom range
                        // does not make UpdateTimer reload on every tick.
                        historyCount = timer.Store.HistoryCount;
                        statisticsDay = today;
                        statisticsZone = zone.Id;
                        // Scope 5 uses the range from the last query, which is null until a query
                        // succeeds; the others are resolved from today alone.
                        ClockTimerDateRange? range = selectedScope == 5
                            ? selectedDates
                            : ClockTimerDateFilter.Resolve(selectedScope, today, "", "");
                        if (range is null)
                        {
                            total.Text = total.AccessibleName = "请输入日期并点击查询。";
                            ApplyRows(Array.Empty<HistoryRow>());
                            empty.Text = "";
                            return;
                        }
                        (string totals, HistoryRow[] rows, int count) = await Task.Run(() =>
                        {
                            ClockTimerState current = timer.Store.Snapshot();
                            var matching = current.History.AsReadOnly().Where(r =>
                            {
                                token.ThrowIfCancellationRequested();
                                // Records are matched by their end time in the captured zone.
                                return range.Contains(r.Ended, zone);
                            }).Reverse().ToArray();
                            // Durations are in milliseconds and divided by 1000 for Time.
                            // Commission counts only completed records, e.g. two completed records
                            // at 1250 cents give 25.00, and the line appears only when some
                            // matching record has commission.
                            ClockTimerRecord[] completed = matching.Where(r => r.Status == "完成").ToArray();
                            string text = "总时间：" + ClockTimerPolicy.Time(matching.Sum(r => r.Elapsed) / 1000)
                                + (matching.Any(r => r.Project.HasCommission)
                                    ? "\n总提成：" + completed.Sum(r => r.Project.Cents / 100m)
                                        .ToString("0.00", CultureInfo.InvariantCulture)
                                    : "")
                                + "\n查询日期：" + range.Label + "（按结束日期）"
                                + "\n完成 " + completed.Length + "次，停止或中断 "
                                + matching.Count(r => r.Status != "完成") + "次";
                            HistoryRow[] loaded = matching.Select(r =>
                            {
                                token.ThrowIfCancellationRequested();
                                return new HistoryRow(r.Id, r.Project.Name + "\n"
                                    + TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(r.Ended), zone)
                                        .ToString("yyyy-MM-dd HH:mm:ss")
                                    + "，" + r.Status + "，"
                                    + ClockTimerPolicy.Time(r.Elapsed / 1000) + "，"
                                    + (r.Down ? "倒计时" : "正计时")
                                    + (r.Project.HasCommission
                                        ? "，提成 " + (r.Status == "完成"
                                            ? ClockTimerPolicy.Money(r.Project.Cents) : "0.00")
                                        : ""));
                            }).ToArray();
                            // The full history count is returned for change detection, not the
                            // matching count.
                            return (text, loaded, current.History.Count);
                        }, token);
                        // Checked again after the await because the section or window may have
                        // changed during the work.
                        if (token.IsCancellationRequested || IsDisposed || records.IsDisposed
                            || navigation.SelectedIndex != 1)
                        {
                            return;
                        }
                        historyCount = count;
                        statisticsDay = today;
                        statisticsZone = zone.Id;
                        total.Text = total.AccessibleName = totals;
                        ApplyRows(rows);
                        empty.Text = rows.Length == 0 ? "所选日期暂无计时记录" : "";
                        error.Text = "";
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch
                    {
                        // Other failures clear the display and show a retry message, unless this
                        // load was cancelled or the controls are gone.
                        if (!token.IsCancellationRequested && !records.IsDisposed && !IsDisposed)
                        {
                            total.Text = total.AccessibleName = "";
                            ApplyRows(Array.Empty<HistoryRow>());
                            empty.Text = "";
                            error.Text = "统计读取失败，请重试。";
                        }
                    }
                }
            }
            scope.SelectedIndexChanged += (_, _) =>
            {
                // Scope changes reload at once; scope 5 just reuses the last custom range until
                // the query button is pressed.
                statisticsScope = scope.SelectedIndex;
                custom.Visible = statisticsScope == 5;
                error.Text = "";
                LoadStatistics();
            };
            apply.Click += (_, _) =>
            {
                try
                {
                    // Resolve throws ArgumentException for unusable dates; the running load is
                    // then cancelled so it cannot overwrite the error display.
                    customDates = ClockTimerDateFilter.Resolve(5,
                        DateTime.Today, from.Text, to.Text);
                    LoadStatistics();
                }
                catch (ArgumentException ex)
                {
                    statisticsCancellation?.Cancel();
                    customDates = null;
                    total.Text = total.AccessibleName = "查询未完成，请修改日期。";
                    ApplyRows(Array.Empty<HistoryRow>());
                    empty.Text = "";
                    error.Text = ex.Message;
                }
            };
            custom.Visible = statisticsScope == 5;
            // Lets UpdateTimer reload this section when history, day or zone change.
            refreshStatistics = LoadStatistics;
            ButtonIn(body, "刷新统计", LoadStatistics);
            LoadStatistics();
        }
        private void RenderSettings()
        {
            // Alert modes are stored as numbers; index 0, 1, 2 map to 3, 2, 1, and an unknown
            // stored mode gives IndexOf -1, so index 0.
            ButtonIn(body, "报时设置", chime);
            LabelIn(body, "计时提醒方式");
            PresentationComboBox alerts = new()
            {
                Width = 300,
                DropDownStyle = ComboBoxStyle.DropDownList,
                AccessibleName = "计时提醒方式",
            };
            alerts.Items.AddRange(new object[] { "音效加TTS", "TTS提示", "音效提示" });
            int[] values = { 3, 2, 1 };
            alerts.SelectedIndex = Math.Max(0, Array.IndexOf(values, timer.Store.AlertMode));
            body.Controls.Add(alerts);
            // SelectedIndex is set before this is attached, so only user changes write the mode.
            alerts.SelectedIndexChanged += (_, _) =>
            {
                int selected = values[alerts.SelectedIndex];
                StoreAction(() => timer.Change(current =>
                    current.AlertMode = selected, null));
            };
            SettingsAccessibility.Bind(alerts, LabelIn(body,
                "用于本机开始、间隔、最后5秒和结束提醒；手动查询仍使用TTS。震动由支持该功能的安卓设备提供。"),
                "计时提醒方式");
            if (shortcutSettings is not null)
                ButtonIn(body, "设置计时快捷键", () => shortcutSettings(this));
            ButtonIn(body, "播报剩余时间", timer.ReportStatus);
            speechState = LabelIn(body, timer.SpeechStatus);
            string[] labels = { "计时开始音效", "间隔提醒音效", "最后5秒音效" };
            string[] sounds = timer.Store.Sounds;
            for (int i = 0; i < labels.Length; i++)
            {
                int which = i;
                // Starts with an empty handler; the import handler is attached below, once the
                // result label is bound.
                Control change = ButtonIn(body, "更换" + labels[which],
                    delegate { });
                Label result = LabelIn(body, SoundNote(sounds[which], which));
                soundNotes[which] = result;
                SettingsAccessibility.Bind(change, result, labels[which]);
                change.Click += async (_, _) =>
                {
                    using OpenFileDialog picker = new();
                    picker.Title = "选择" + labels[which];
                    picker.Filter = "PCM WAV音效|*.wav";
                    picker.CheckFileExists = true;
                    // Incremented before the dialog opens, so even a cancelled pick supersedes an
                    // earlier import still in progress.
                    int version = ++soundVersions[which];
                    if (picker.ShowDialog(this) != DialogResult.OK)
                        return;
                    error.Text = "正在保存音效…";
                    string file = "";
                    bool saved = false;
                    try
                    {
                        // Import copies the file off the UI thread and returns the stored name; a
                        // superseded or late result is discarded instead of saved.
                        file = await Task.Run(() => ClockTimerAudio.Import(picker.FileName));
                        if (IsDisposed || timer.Retired || version != soundVersions[which])
                        {
                            await Task.Run(() => ClockTimerAudio.Discard(file));
                            return;
                        }
                        await timer.Change(current => current.Sounds[which] = file,
                            () => !IsDisposed && version == soundVersions[which]);
                        saved = true;
                        if (!IsDisposed && !timer.Retired && version == soundVersions[which]
                            && navigation.SelectedIndex == 2)
                        {
                            Render();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A file that was imported but not saved is discarded; the message appears
                        // only when this pick is still the latest.
                        if (!saved && file.Length > 0)
                            await Task.Run(() => ClockTimerAudio.Discard(file));
                        if (ex is not OperationCanceledException && !IsDisposed
                            && !timer.Retired && version == soundVersions[which])
                        {
                            error.Text = "音效保存失败：" + ex.Message;
                        }
                    }
                };
                // An empty name means the default sound, as SoundNote reports; the version check
                // keeps a late reset from re-rendering over a newer action.
                ButtonIn(body, "恢复默认" + labels[which], () => StoreAction(async () =>
                {
                    int version = ++soundVersions[which];
                    await timer.Change(current => current.Sounds[which] = "",
                        () => !IsDisposed && version == soundVersions[which]);
                    if (!IsDisposed && !timer.Retired && version == soundVersions[which])
                        Render();
                }));
            }
        }
        /// <summary>
        /// Empty names read as default; slot 2, the last-five-seconds sound, gets an extra hint
        /// about matching the countdown rhythm.
        /// </summary>
        private static string SoundNote(string name, int which)
        {
            return (name.Length == 0 ? "当前用默认音效。" : "当前用自选音效。")
                + (which == 2 ? "剩5秒时播放，请选与倒数节奏相符的音频。" : "");
        }
    }
}

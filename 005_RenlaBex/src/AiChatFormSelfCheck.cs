/*
 * Runs a scripted self-test of the AI chat window inside a real WinForms message loop and returns
 * 0 when every check passed, 1 otherwise. Run shows an owner form, and that form's Shown handler
 * drives the whole sequence. It builds several AiChatForm instances with fake send delegates that
 * record requests, cancellation tokens and sound cues, then drives the controls it finds through
 * Descendants and compares the results. Fake sends hand back TaskCompletionSource tasks, so the
 * test decides when and how each reply completes. Each Check prints a name=value line and folds
 * its result into the shared passed flag, which Run reads after the message loop exits.
 */
using System.Drawing.Imaging;
using System.Reflection;
using System.Security.Cryptography;

namespace RenlaBex;

internal static class AiChatFormSelfCheck
{
    /// <summary>
    /// Returns a process exit code: 0 when passed survived every check, 1 after any failed check or
    /// any exception thrown inside the Shown handler.
    /// </summary>
    internal static int Run()
    {
        // Shared by Check, by the catch block and by the final return. It starts true and can only
        // move to false.
        var passed = true;
        void Check(string name, bool condition)
        {
            Console.WriteLine(name + "=" + condition);
            // The &= makes a failure sticky, so a later passing check cannot reset the flag to
            // true.
            passed &= condition;
        }

        // Every dialog is shown with this form as its Owner. The full-text lookup further down
        // depends on that when it matches form.Owner against the dialog.
        using var owner = new Form { Text = "AI聊天窗口自检" };
        owner.Shown += async (_, _) =>
        {
            // Yielding lets the Shown event finish before the checks run. The continuation resumes
            // on the WinForms synchronization context that Application.Run installed, so every
            // control access stays on the UI thread.
            await Task.Yield();
            try
            {
                // Starts as the default model. The modelChanged callback overwrites it, and the
                // reopen and disk-persistence checks then reuse the new value.
                var savedModel = "glm-4-flash";
                // These lists grow in step with each other: the n-th call of the main dialog's
                // fake sender appends its request, its token and its completion source at index n.
                // So pending[n] completes the n-th send.
                var requests = new List<AiChatRequest>();
                var tokens = new List<CancellationToken>();
                var pending = new List<TaskCompletionSource<string>>();
                // Read lazily by the history dialog's sender. While it is null, that sender
                // answers at once.
                TaskCompletionSource<string>? delayed = null;
                var sounds = new List<string>();

                // The sender throws, so any send triggered by choosing a model surfaces as an
                // exception and fails the run.
                using (var picker = new AiChatForm(
                    (_, _) => throw new InvalidOperationException("Selection must not send"),
                    selectedModel: savedModel,
                    modelChanged: value => savedModel = value))
                {
                    var picked = Descendants(picker)
                        .OfType<ComboBox>().Single();
                    Check("aiChatRestoresSavedModel", Equals(picked.SelectedItem, savedModel));
                    // Changing the index should raise modelChanged with Models[1]. From here on,
                    // savedModel holds that value.
                    picked.SelectedIndex = 1;
                    Check("aiChatRemembersChangedModel", savedModel == AiChatSession.Models[1]);
                    // ClearChat must reset the conversation but leave the chosen model in place.
                    picker.ClearChat();
                    Check("aiChatClearKeepsModel", Equals(picked.SelectedItem, savedModel));
                }

                // A fresh form given only the saved name must select it again. This simulates
                // reopening the window.
                using (var reopened = new AiChatForm(
                    (_, _) => throw new InvalidOperationException(),
                    selectedModel: savedModel))
                {
                    Check("aiChatReopenKeepsModel", Equals(
                        Descendants(reopened)
                            .OfType<ComboBox>().Single().SelectedItem, savedModel));
                }

                // A name that is not in the model list is expected to fall back to index 0.
                using (var removedModel = new AiChatForm(
                    (_, _) => throw new InvalidOperationException(),
                    selectedModel: "removed-model"))
                {
                    Check("aiChatUnknownModelFallsBack", Descendants(removedModel)
                        .OfType<ComboBox>()
                        .Single().SelectedIndex == 0);
                }

                // For each listed name, a form built with that name must show "glm-4-flash"
                // selected instead.
                foreach (var savedPaidModel in new[] { "glm-4.7-flash", "glm-4-flash-250414" })
                using (var removedPaidModel = new AiChatForm(
                    (_, _) => throw new InvalidOperationException(),
                    selectedModel: savedPaidModel))
                {
                    Check("aiChatRemovedModelFallsBackToFree_" + savedPaidModel,
                        Equals(Descendants(removedPaidModel).OfType<ComboBox>()
                            .Single().SelectedItem, "glm-4-flash"));
                }

                // The settings file lives in a test subfolder of the current directory. Its
                // existing bytes are kept so the finally block can restore them exactly.
                var storePath = Path.Combine(Environment.CurrentDirectory, ".codex_test", "settings.json");
                var backup = File.Exists(storePath) ? File.ReadAllBytes(storePath) : null;
                try
                {
                    var store = new LocalDataStore(Path.GetDirectoryName(storePath)!);
                    // Writes a positional settings record whose last argument is the model chosen
                    // above. The check that follows expects both AiChatModel and DarkMode to
                    // survive the round trip.
                    store.SaveSettings(new(true, "", "", "", "", "", false, false, "", null,
                        "", 0, 0, 7, 22, "", "", 50, "", "", savedModel));
                    // A second store over the same directory forces a read from disk rather than
                    // from anything the first instance holds.
                    var reloaded = new LocalDataStore(store.DataDir).LoadSettings();
                    Check("aiChatModelPersistsToDisk", reloaded.AiChatModel == savedModel
                        && reloaded.DarkMode);
                }
                finally
                {
                    // Restores the earlier file, or deletes the one this test created if none
                    // existed before.
                    if (backup == null)
                        File.Delete(storePath);
                    else File.WriteAllBytes(storePath, backup);
                }

                // The main dialog's sender never completes on its own.
                // RunContinuationsAsynchronously keeps the form's continuation from running inline
                // inside the test's later SetResult and SetException calls.
                using var dialog = new AiChatForm((request, token) =>
                {
                    requests.Add(request);
                    tokens.Add(token);
                    var source = new TaskCompletionSource<string>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    pending.Add(source);
                    return source.Task;
                }, cue => sounds.Add(cue));
                dialog.Show(owner);
                // A snapshot of every nested control. Each Single call below also asserts that
                // exactly one control of that type exists.
                var descendants = Descendants(dialog).ToArray();
                var model = descendants.OfType<ComboBox>().Single();
                var input = descendants.OfType<TextBox>().Single();
                var messages = descendants.OfType<ListBox>().Single();
                // On open, the list must hold only the welcome text.
                Check("aiChatWelcomeText", messages.Items.Count == 1
                    && messages.Items[0]?.ToString() == "你好，请问有什么需要帮助？");
                Check("aiChatMainPageHasNoCopyOrReadButtons", !descendants.OfType<Button>()
                    .Any(button => button.Text is "复制消息" or "查看全文"));
                // The model selector must be a non-editable drop-down with exactly three entries
                // and an accessible name.
                Check("aiChatNativeModelSelection", model.DropDownStyle == ComboBoxStyle.DropDownList
                    && model.Items.Count == 3 && model.AccessibleName == "模型");
                // Cycles through every model and ends back at index 0. As a result, the first real
                // request is expected to carry Models[0].
                foreach (var index in new[] { 1, 2, 0 })
                    model.SelectedIndex = index;
                Check("aiChatSelectionNeverSends", requests.Count == 0);
                Check("aiChatControlsHaveNames", descendants.Where(control =>
                    control is Button or TextBox or ComboBox or ListBox)
                    .All(control => !string.IsNullOrWhiteSpace(control.AccessibleName)));
                Check("aiChatContainersOutsideTabChain", descendants.Where(
                    control => control is Panel or Label)
                    .All(control => !control.TabStop));
                // Setting CancelButton is what lets the Escape key close the dialog.
                Check("aiChatEscapeCloses", dialog.CancelButton is Button cancel
                    && cancel.Text == "关闭");
                // Selecting an item alone must not open the full-text window.
                messages.SelectedIndex = 0;
                Check("aiChatSelectionDoesNotOpenFullText", !Application.OpenForms.Cast<Form>()
                    .Any(form => form.Text == "消息全文"));
                // Runs twice, once for a mouse click and once for the Enter key. The timer ticks
                // every 20 ms, looks for a full-text form owned by the dialog, records its
                // contents and closes it. If that window runs its own message loop while the
                // invoked handler waits, the ticks still fire and let the handler return.
                foreach (var byMouse in new[] { true, false })
                using (var fullTextTimer = new System.Windows.Forms.Timer { Interval = 20 })
                {
                    var opened = false;
                    var copyInside = false;
                    var fullText = false;
                    fullTextTimer.Tick += (_, _) =>
                    {
                        var full = Application.OpenForms.Cast<Form>()
                            .FirstOrDefault(form => ReferenceEquals(form.Owner, dialog)
                                && form.Text == "消息全文");
                        if (full == null) return;
                        fullTextTimer.Stop();
                        opened = true;
                        copyInside = Descendants(full).OfType<Button>()
                            .Any(button => button.Text == "复制消息"
                                && button.AccessibleName == "复制消息");
                        fullText = Descendants(full).OfType<TextBox>()
                            .Any(text => text.ReadOnly
                                && text.Text == "你好，请问有什么需要帮助？");
                        full.Close();
                    };
                    fullTextTimer.Start();
                    if (byMouse)
                    {
                        var bounds = messages.GetItemRectangle(0);
                        // OnMouseClick is protected, so reflection raises it directly. The click
                        // lands 2 pixels inside the rectangle of item 0.
                        typeof(Control).GetMethod("OnMouseClick",
                            BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(messages,
                            [new MouseEventArgs(MouseButtons.Left, 1,
                                bounds.Left + 2, bounds.Top + 2, 0)]);
                    }
                    else typeof(Control).GetMethod("OnKeyDown",
                            BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(messages,
                            [new KeyEventArgs(Keys.Enter)]);
                    // Stops the timer even when no window ever appeared, so it cannot fire during
                    // the next pass.
                    fullTextTimer.Stop();
                    Check(byMouse ? "aiChatClickOpensFullText" : "aiChatEnterOpensFullText",
                        opened && fullText && copyInside);
                    // After the full-text window closes, focus must return to the list with item 0
                    // still selected.
                    Check("aiChatFullTextReturnsToMessage",
                        messages.Focused && messages.SelectedIndex == 0);
                }
                // Sending with an empty input must produce no request and no sound.
                await dialog.SendAsync(false);
                Check("aiChatEmptyInputNeverSends", requests.Count == 0);
                Check("aiChatInvalidInputHasNoSound", sounds.Count == 0);
                // Compares the SHA-256 of each stored sound asset, and of its temporary playable
                // copy, against the fixed hex digests listed here.
                foreach (var (cue, expectedHash) in new (string Cue, string Hash)[]
                {
                    ("startup_connection.wav",
                        "04B1EF8BAC869F49DE7F2A53DDE775D20D627062A8AE6B7199610535A2048160"),
                    ("ai_chat_send.wav",
                        "02D4CD16E40126B72E22BE9F8A5C283C2A581B5A51B4B4D8F5744EDD3BC6D450"),
                    ("ai_chat_reply.wav",
                        "10BC30AE02C46D070625D39E4A5C8D6090CBD6D938E175AEDA4D6D0F49D03947")
                })
                {
                    Check("aiChatOriginalSound_" + cue, Convert.ToHexString(
                        SHA256.HashData(ProtectedAssetStore.ReadBytes(cue))) == expectedHash);
                    // The temporary file is deleted in the finally block whether or not the hash
                    // check passes.
                    var playable = ProtectedAssetStore.TryCreateTemporaryAudio(cue, out var playablePath);
                    try
                    {
                        Check("aiChatPlayableSound_" + cue, playable && Path.GetExtension(playablePath) == ".wav"
                            && Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(playablePath)))
                                == expectedHash);
                    }
                    finally
                    {
                        ProtectedAssetStore.DeleteTemporaryFile(playablePath);
                    }
                }

                input.Text = "第一个问题";
                // Shift+Enter must leave the key press unsuppressed, so the text box inserts a
                // newline, and must send nothing.
                var enter = new KeyEventArgs(Keys.Enter | Keys.Shift);
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .Invoke(input, [enter]);
                Check("aiChatShiftEnterKeepsNewline", !enter.SuppressKeyPress && requests.Count == 0);
                var plainEnter = new KeyEventArgs(Keys.Enter);
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .Invoke(input, [plainEnter]);
                // A plain Enter must suppress the key press and send exactly one request, which
                // becomes requests[0].
                Check("aiChatPlainEnterSends", plainEnter.SuppressKeyPress && requests.Count == 1);
                // Later steps index pending[0], so they cannot run without a request. The failed
                // check has already cleared passed, so closing and returning early is enough here.
                if (requests.Count == 0)
                {
                    dialog.Close();
                    return;
                }
                // A second send while the first is still in flight must add no request, must
                // disable the model selector and must leave the list at one item.
                await dialog.SendAsync(false);
                Check("aiChatInFlightBlocksDuplicates", requests.Count == 1
                    && !model.Enabled && messages.Items.Count == 1);
                Check("aiChatSubmissionPlaysOnce", sounds.SequenceEqual(["ai_chat_send.wav"]));

                // A new draft is typed and focus moves to the list before the reply arrives, so
                // the checks below can verify that the reply disturbs neither.
                input.Text = "回复期间的新草稿";
                messages.Focus();
                var readingFocus = dialog.ActiveControl;
                pending[0].SetResult("第一条回复");
                // The form's continuation runs asynchronously, so this polls up to 100 times at 10
                // ms, about one second, for the reply to appear.
                for (var i = 0; i < 100 && messages.Items.Count != 2; i++) await Task.Delay(10);
                Check("aiChatAssistantName", messages.Items.Count == 2
                    && messages.Items[1]?.ToString() == "第一条回复");
                Check("aiChatValidReplyPlaysOnce", sounds.SequenceEqual(
                    ["ai_chat_send.wav", "ai_chat_reply.wav"]));
                // Only the user's question is sent. The welcome text must never appear in the
                // request.
                Check("aiChatWelcomeNeverSent", requests[0].Messages.Count == 1
                    && requests[0].Messages[0].Role == "user");
                Check("aiChatReplyPreservesDraft", input.Text == "回复期间的新草稿"
                    && messages.Items.Count == 2);
                Check("aiChatReplyPreservesReadingFocus",
                    ReferenceEquals(dialog.ActiveControl, readingFocus) && messages.SelectedIndex == 0);

                // The second request, at index 1, fails with an exception. By now sounds holds
                // send, reply and send, so its count is 3, and the failure must add no reply cue.
                var secondRequest = dialog.SendAsync(false);
                pending[1].SetException(new InvalidOperationException("模型暂时繁忙"));
                await secondRequest;
                Check("aiChatFailedQuestionShownOnce", messages.Items.Count == 3
                    && input.Text == "回复期间的新草稿");
                Check("aiChatFailedReplyHasNoSound", sounds.Count == 3
                    && sounds[^1] == "ai_chat_send.wav");

                input.Text = "另一个新问题";
                model.SelectedIndex = 2;
                // A retry must resend the very same request object with the model it was sent with
                // (Models[0]). This holds even though the selector now shows index 2 and a new
                // draft is typed.
                var retryRequest = dialog.SendAsync(true);
                Check("aiChatRetryKeepsRequestSnapshot", ReferenceEquals(requests[1], requests[2])
                    && requests[2].Model == AiChatSession.Models[0]);
                pending[2].SetResult("重试完成");
                await retryRequest;
                // The retry adds one send cue and one reply cue, taking the count from 3 to 5.
                Check("aiChatExplicitRetryPlaysSendAndReply", sounds.Count == 5
                    && sounds[^2] == "ai_chat_send.wav"
                    && sounds[^1] == "ai_chat_reply.wav");
                Check("aiChatRetryPreservesNewDraft", input.Text == "另一个新问题"
                    && messages.Items.Count == 4 && model.SelectedIndex == 2);

                // This send becomes request 3. ClearChat must cancel its token and reset the list
                // to the welcome text before the reply arrives.
                model.SelectedIndex = 0;
                var pendingClear = dialog.SendAsync(false);
                dialog.ClearChat();
                Check("aiChatClearCancelsRequest", tokens[3].IsCancellationRequested
                    && messages.Items.Count == 1
                    && messages.Items[0]?.ToString() == "你好，请问有什么需要帮助？");
                // The reply that arrives after clearing must be discarded: no reply sound (the
                // count is 6, ending with a send cue), the list unchanged and the input empty.
                pending[3].SetResult("过期回复");
                await pendingClear;
                Check("aiChatClearedLateReplyHasNoSound", sounds.Count == 6
                    && sounds[^1] == "ai_chat_send.wav");
                Check("aiChatClearRejectsLateReply", messages.Items.Count == 1
                    && messages.Items[0]?.ToString() == "你好，请问有什么需要帮助？"
                    && input.Text.Length == 0);

                // Request 4 is pending when the window closes. Closing must cancel its token, and
                // the late reply must add no sound, leaving 7 cues.
                input.Text = "关闭期间问题";
                var pendingClose = dialog.SendAsync(false);
                dialog.Close();
                Check("aiChatCloseCancelsRequest", tokens[4].IsCancellationRequested);
                pending[4].SetResult("关闭后回复");
                await pendingClose;
                Check("aiChatClosedLateReplyHasNoSound", sounds.Count == 7
                    && sounds[^1] == "ai_chat_send.wav");
                Check("aiChatClosedWindowRemainsDisposed", dialog.IsDisposed);

                // The sound callback always throws. The reply must still reach the list, giving
                // the welcome text plus one more item.
                using (var silentAudioDialog = new AiChatForm(
                    (_, _) => Task.FromResult("音效故障仍回复"),
                    _ => throw new InvalidOperationException("audio unavailable")))
                {
                    silentAudioDialog.Show(owner);
                    Descendants(silentAudioDialog).OfType<TextBox>().Single().Text = "问题";
                    await silentAudioDialog.SendAsync(false);
                    Check("aiChatSoundFailureDoesNotBreakReply",
                        Descendants(silentAudioDialog).OfType<ListBox>().Single().Items.Count == 2);
                    silentAudioDialog.Close();
                }

                var emptyCues = new List<string>();
                // An empty reply must play the send cue only.
                using (var emptyReplyDialog = new AiChatForm(
                    (_, _) => Task.FromResult(""), emptyCues.Add))
                {
                    emptyReplyDialog.Show(owner);
                    Descendants(emptyReplyDialog).OfType<TextBox>().Single().Text = "问题";
                    await emptyReplyDialog.SendAsync(false);
                    Check("aiChatEmptyReplyHasNoReplySound",
                        emptyCues.SequenceEqual(["ai_chat_send.wav"]));
                    emptyReplyDialog.Close();
                }

                // Reset so that the history dialog's sender answers immediately until the test
                // assigns a new source.
                delayed = null;
                // The sender always fails with an ApiException carrying status 401 and an error
                // code. The retry button must end up disabled, and the exception's message must
                // not appear in any control of this dialog.
                using (var banDialog = new AiChatForm((_, _) => Task.FromException<string>(
                    new HaoZhuiApiClient.ApiException(401, "account_banned",
                        "仅主窗显示的限制提示", 0))))
                {
                    banDialog.Show(owner);
                    Descendants(banDialog).OfType<TextBox>().Single().Text = "问题";
                    await banDialog.SendAsync(false);
                    Check("aiChatBanDisablesRetry", !Descendants(banDialog).OfType<Button>()
                        .Single(end => end.Text == "重试上次消息").Enabled);
                    Check("aiChatBanDoesNotRepeatNotice", !Descendants(banDialog)
                        .Any(c => c.Text.Contains("仅主窗显示的限制提示", StringComparison.Ordinal)));
                    banDialog.Close();
                }

                // Answers each question by echoing the last message's text, unless delayed holds a
                // source, in which case it waits on that.
                using (var historyDialog = new AiChatForm((request, token) => delayed?.Task
                    ?? Task.FromResult("回答：" + request.Messages[^1].Text)))
                {
                    historyDialog.Show(owner);
                    var historyControls = Descendants(historyDialog).ToArray();
                    var cappedInput = historyControls.OfType<TextBox>().Single();
                    var cappedMessages = historyControls.OfType<ListBox>().Single();
                    // Twenty immediate exchanges fill the history before the twenty-first send.
                    for (var index = 0; index < 20; index++)
                    {
                        cappedInput.Text = "问题" + index;
                        await historyDialog.SendAsync(false);
                    }
                    delayed = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    cappedInput.Text = "第21个问题";
                    var oldestReply = historyDialog.SendAsync(false);
                    // Item 5 is selected before the reply lands. The check expects the same text
                    // at index 3 afterwards, so trimming removes two items from the front (5 - 2 =
                    // 3) while the selection follows its message.
                    cappedMessages.SelectedIndex = 5;
                    cappedMessages.TopIndex = 4;
                    var selectedMessage = cappedMessages.SelectedItem?.ToString();
                    delayed.SetResult("最新回答");
                    await oldestReply;
                    Check("aiChatHistoryTrimPreservesSelectedMessage",
                        cappedMessages.SelectedIndex == 3
                        && cappedMessages.SelectedItem?.ToString() == selectedMessage);
                    historyDialog.Close();
                }

                // A unique file name per run keeps parallel or leftover runs from colliding.
                var imagePath = Path.Combine(Environment.CurrentDirectory, ".codex_test",
                    "ai-chat-image-" + Guid.NewGuid().ToString("N") + ".png");
                try
                {
                    // Draws a 1600×800 solid red PNG, larger than the size the encoder is expected
                    // to produce.
                    using (var source = new Bitmap(1600, 800))
                    {
                        using var graphics = Graphics.FromImage(source);
                        graphics.Clear(Color.Red);
                        source.Save(imagePath, ImageFormat.Png);
                    }
                    using var imageDialog = new AiChatForm((_, _) => throw new InvalidOperationException(
                        "Selection must not send"));
                    var imageDialogShown = false;
                    imageDialog.Shown += (_, _) => imageDialogShown = true;
                    imageDialog.Show(owner);
                    // Waits up to about one second for the dialog's Shown event before driving it.
                    for (var i = 0; i < 100 && !imageDialogShown; i++) await Task.Delay(10);
                    Check("aiChatImageTestWindowShown", imageDialogShown);
                    var imageMessages = Descendants(imageDialog).OfType<ListBox>().Single();
                    // The load starts first, and focus then moves to the list. Finishing the load
                    // must not take focus away from the list.
                    var imageSelection = imageDialog.LoadImageAsync(imagePath);
                    imageMessages.Focus();
                    var imageReadingFocus = imageDialog.ActiveControl;
                    await imageSelection;
                    Check("aiChatImageCompletionPreservesFocus",
                        ReferenceEquals(imageDialog.ActiveControl, imageReadingFocus));
                    // Clearing while a load is still running must leave the label in its no-image
                    // state once the load finishes.
                    var clearedSelection = imageDialog.LoadImageAsync(imagePath);
                    imageDialog.ClearChat();
                    await clearedSelection;
                    Check("aiChatClearRejectsLateImage", Descendants(imageDialog).OfType<Label>()
                        .Any(label => label.Text == "未选择图片"));
                    imageDialog.Close();
                    // EncodeImage returns a data URI. The base64 payload follows the first comma.
                    var encoded = AiChatForm.EncodeImage(imagePath);
                    var bytes = Convert.FromBase64String(encoded.Split(',')[1]);
                    using var encodedStream = new MemoryStream(bytes);
                    using var encodedImage = Image.FromStream(encodedStream);
                    // Expects a JPEG under 2,097,152 bytes that has been scaled to 1280×640. That
                    // is 1600×800 times 0.8, which keeps the 2:1 aspect ratio.
                    Check("aiChatImageResizedAndEncoded", encoded.StartsWith("data:image/jpeg;base64,")
                        && bytes.Length < 2 * 1024 * 1024 && encodedImage.Width == 1280
                        && encodedImage.Height == 640);
                    // Overwrites the file with plain text, so that encoding it again must throw.
                    File.WriteAllText(imagePath, "invalid image");
                    var invalidRejected = false;
                    try
                    {
                        AiChatForm.EncodeImage(imagePath);
                    }
                    catch
                    {
                        invalidRejected = true;
                    }
                    Check("aiChatInvalidImageRejected", invalidRejected);
                }
                finally
                {
                    // Removes the test image however the block above ended.
                    File.Delete(imagePath);
                }
            }
            catch (Exception exception)
            {
                // Any unexpected exception ends the sequence. It is printed and counts as a
                // failure.
                Console.WriteLine(exception);
                passed = false;
            }
            finally
            {
                // Disposing the owner and calling ExitThread ends the message loop started below,
                // which lets Run return its exit code.
                owner.Dispose();
                Application.ExitThread();
            }
        };
        // Blocks until the Shown handler calls ExitThread.
        Application.Run(owner);
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Walks the control tree depth-first, yielding each child before that child's own descendants.
    /// The root itself is never included.
    /// </summary>
    internal static IEnumerable<Control> Descendants(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
}

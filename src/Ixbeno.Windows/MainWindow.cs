/*
 * Runs the desktop softphone's main window: it signs in through MobileApi, keeps a PhoneController
 * registered for the account's tenant, and shows team, contacts, call history and the calls in
 * progress. An integer epoch ties everything together: sign-in, account change, logout, going
 * offline, suspend and exit all bump it, and every awaited operation captures it first and drops
 * its result if it has moved. A 30-second heartbeat re-reads the account, syncs presence and
 * re-registers a failed phone. Network, power, tray and phone events from other sources are
 * marshalled through the Dispatcher, so shared fields are only touched on the UI thread. Closing
 * the window hides it to the tray, and only ExitAsync tears down.
 */
using System.Media;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Ixbeno.Core;

namespace Ixbeno.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Encrypted local store for the per-device offline flag and unsent call-note drafts; it is
    /// also handed to MobileApi for the session.
    /// </summary>
    private readonly SecureVault vault;
    private readonly MobileApi api;
    private readonly PhoneController phone;
    private readonly Forms.NotifyIcon tray;
    /// <summary>
    /// heartbeat drives PollAsync, ringing repeats the alert sound for an unanswered call, and
    /// networkDebounce merges bursts of network events into one reconnect.
    /// </summary>
    private readonly DispatcherTimer heartbeat, ringing, networkDebounce;
    /// <summary>
    /// Null while signed out. Most handlers return early on null, and Run uses it to decide whether
    /// the login button must be re-enabled.
    /// </summary>
    private MobileContext? context;
    private IReadOnlyList<DirectoryUser> directory = Array.Empty<DirectoryUser>();
    private IReadOnlyList<PersonalContact> contacts = Array.Empty<PersonalContact>();
    /// <summary>
    /// epoch is the staleness token described above. presenceRevision counts user presence changes,
    /// so a heartbeat answer that started before a change cannot overwrite it.
    /// </summary>
    private int epoch, presenceRevision;
    /// <summary>
    /// polling, updating and startingPhone are re-entrancy guards. presenceUpdating hides
    /// programmatic combo-box changes from PresenceChanged. exiting stops rendering and the
    /// hide-to-tray behaviour.
    /// </summary>
    private bool offline, presenceUpdating, updating, polling, exiting, suspended;
    private bool startingPhone;
    private string? lastIncomingId;
    /// <summary>
    /// Last presence confirmed by the server, kept apart from the local offline state, so leaving
    /// offline restores the earlier choice.
    /// </summary>
    private string manualPresence = "disponivel";

    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
    private static extern uint SetThreadExecutionState(uint flags);

    private string? Tenant => context?.Tenant?.Slug;
    /// <summary>
    /// Offline is remembered per device id, so each PC has its own flag. It dereferences context
    /// and may only be used while signed in.
    /// </summary>
    private string OfflineKey => "offline-" + context!.Device.Id;

    public MainWindow()
    {
        vault = new SecureVault();
        phone = new PhoneController(new NativeEngine());
        heartbeat = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        ringing = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        networkDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };

        InitializeComponent();
        // Clamps the size from the XAML to the screen's work area so the window fits on small
        // displays.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height);
        api = new MobileApi(vault);
        tray = new Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application,
            Text = "IxbeNo", Visible = true
        };
        var menu = new Forms.ContextMenuStrip();
        // Tray menu callbacks come from Windows Forms and are queued onto the WPF dispatcher
        // before they touch the window.
        menu.Items.Add("Abrir IxbeNo", null, (_, _) => Dispatcher.BeginInvoke(ShowApp));
        menu.Items.Add("Sair", null, (_, _) => Dispatcher.BeginInvoke(async () => await ExitAsync()));
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (_, _) => Dispatcher.BeginInvoke(ShowApp);
        tray.BalloonTipClicked += (_, _) => Dispatcher.BeginInvoke(ShowApp);
        // Phone events are re-posted to the dispatcher, so RenderPhone and Message always update
        // controls on the UI thread.
        phone.Changed += () => Dispatcher.BeginInvoke(RenderPhone);
        phone.Notice += text => Dispatcher.BeginInvoke(() => Message(text));
        api.SessionExpired += (_, _) => Dispatcher.BeginInvoke(async () =>
        {
            // ClearUiAsync returns the UI to the login screen before the reason is shown, so the
            // message appears there.
            await Run(async () => { await ClearUiAsync(); Message("A sessão expirou ou o acesso foi revogado. Entra novamente."); });
        });
        heartbeat.Tick += async (_, _) => await PollAsync();
        // Replays the alert every 3 seconds while any call is ringing. The timer stops itself once
        // none is, in case RenderPhone has not stopped it yet.
        ringing.Tick += (_, _) => { if (phone.Calls.Any(h => h.State == PhoneState.Ringing)) SystemSounds.Hand.Play(); else ringing.Stop(); };
        networkDebounce.Tick += async (_, _) =>
        {
            // Stopped first so a single burst of network events leads to one re-registration
            // attempt per settle period.
            networkDebounce.Stop();
            await Run(async () =>
            {
                // Ignored while signed out, offline or suspended, because there is no registered
                // phone to move onto the new network then.
                if (context != null && !offline && !suspended)
                    await phone.NetworkChangedAsync(NetworkInterface.GetIsNetworkAvailable(), true);
            });
        };
        NetworkChange.NetworkAddressChanged += NetworkChanged;
        NetworkChange.NetworkAvailabilityChanged += AvailabilityChanged;
        SystemEvents.PowerModeChanged += PowerChanged;
        // Kept disabled until the Loaded handler has tried to restore a stored session. Run's
        // finally re-enables it if no account was entered.
        LoginButton.IsEnabled = false;
        Loaded += async (_, _) => await Run(async () =>
        {
            // With a stored session, MeAsync confirms it is still valid before entering. A failure
            // leaves the session in place, and the button then offers "Recuperar sessão".
            if (api.Restore())
            {
                LoginButton.Content = "A recuperar sessão…";
                var me = await api.MeAsync();
                await EnterAsync(me);
            }
        });
    }

    /// <summary>
    /// Wrapper for every UI-initiated async operation. Cancellation is silent, ApiException and
    /// InvalidOperationException show their own text, and anything else shows a generic network
    /// hint. Calls can nest (EnterAsync runs PreparePhoneAsync through it), so an inner failure is
    /// reported without stopping the outer flow.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        try { await action(); }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            Message(e is ApiException or InvalidOperationException ? e.Message : "Não foi possível concluir. Verifica a rede e tenta novamente.");
        }
        finally
        {
            if (context == null)
            {
                // Runs after any operation while signed out, so a failed login or restore always
                // returns the button to a usable state, with a label that depends on whether a
                // session is still stored.
                LoginButton.Content = api.CurrentSession == null ? "Entrar" : "Recuperar sessão";
                LoginButton.IsEnabled = true;
            }
        }
    }

    private void Message(string text)
    {
        MessageText.Text = text; MessagePanel.Visibility = Visibility.Visible;
    }

    private void DismissMessageClick(object sender, RoutedEventArgs e) => MessagePanel.Visibility = Visibility.Collapsed;
    private void ShowApp() { Show(); WindowState = WindowState.Normal; Activate(); }

    private async void LoginClick(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        // Rejects a second submit while one is in progress, since the button is disabled at the
        // start and only re-enabled by Run when sign-in fails.
        if (!LoginButton.IsEnabled) return;
        LoginButton.IsEnabled = false;
        LoginButton.Content = "A entrar…";
        // A stored but unconfirmed session (for example, restore failed offline) is retried with
        // MeAsync instead of asking for the password again.
        if (api.CurrentSession != null)
        {
            var me = await api.MeAsync(); await EnterAsync(me); return;
        }
        if (string.IsNullOrWhiteSpace(Email.Text) || Password.Password.Length == 0)
            throw new InvalidOperationException("Preenche o email e a palavra-passe.");
        // The password box is emptied before the request, so the secret does not stay in the
        // control even when login fails.
        var password = Password.Password; Password.Clear();
        var result = await api.LoginAsync(Email.Text, password, new DeviceInfo(
            "IxbeNo Windows", "PC", Environment.OSVersion.VersionString, "1.0.0", "pt-PT"));
        await EnterAsync(result);
    });

    private async Task EnterAsync(MobileContext next)
    {
        // Checked before any field changes, so a tenant-less account leaves the window on the
        // login screen with this message shown by Run.
        if (next.Tenant == null) throw new InvalidOperationException("A conta ainda não tem um cliente associado. Contacta o administrador ou usa outra conta.");
        // Bumping epoch invalidates work still pending from any earlier account. The offline flag
        // is read for this device before the presence box is set.
        context = next; epoch++; offline = vault.ReadData<bool>(OfflineKey);
        UserName.Text = next.User.Name; TenantName.Text = next.Tenant.Name;
        ExtensionLabel.Text = "Extensão " + (next.Device.PreferredExtension?.Number ?? "por configurar");
        LoginScroll.Visibility = Visibility.Collapsed; AppScroll.Visibility = AccountBar.Visibility = Visibility.Visible;
        MessagePanel.Visibility = Visibility.Collapsed; LoginButton.IsDefault = false;
        heartbeat.Start(); SetPresenceSelection(offline ? "offline" : manualPresence);
        // Wrapped in Run so a SIP credential or registration failure is reported without skipping
        // the data refresh and first poll.
        await Run(PreparePhoneAsync);
        await RefreshAsync();
        await PollAsync();
    }

    private async Task PreparePhoneAsync()
    {
        var tenant = Tenant;
        // Skips when there is nothing to register, the user chose offline, the PC is suspended, a
        // start is already running, or a call is active, which a restart would drop.
        if (tenant == null || offline || suspended || startingPhone || phone.Calls.Count > 0) return;
        var expected = epoch; startingPhone = true;
        try
        {
            var credentials = await api.GetSipCredentialsAsync();
            // The credential request may outlast a logout, account change or offline choice. Any
            // such change makes this start pointless.
            if (expected != epoch || offline || suspended) return;
            credentials.Validate(tenant);
            await phone.StartAsync(credentials, tenant);
            // If the context changed while the phone was registering, the new registration is
            // undone at once rather than left attached to a stale account.
            if (expected != epoch || offline || suspended) { await phone.StopAsync(); return; }
            ExtensionLabel.Text = "Extensão " + credentials.Number;
        }
        finally { startingPhone = false; RenderPhone(); }
    }

    /// <summary>
    /// Heartbeat: it re-reads the account, restarts the whole session if the tenant or preferred
    /// extension changed, then reports presence and repairs a failed registration. The polling flag
    /// drops overlapping ticks.
    /// </summary>
    private async Task PollAsync()
    {
        if (context == null || polling || suspended) return;
        polling = true; var expected = epoch; var revision = presenceRevision;
        await Run(async () =>
        {
            var current = await api.MeAsync();
            if (expected != epoch) return;
            // Example: an administrator moves the device from extension A to B. The ids differ, so
            // the phone is stopped and the session is rebuilt for B.
            if (current.Tenant?.Slug != Tenant || current.Device.PreferredExtension?.Id != context?.Device.PreferredExtension?.Id)
            {
                // An account left without a tenant cannot enter again, so the session ends on the
                // login screen and EnterAsync throws the reason for Run to show.
                if (current.Tenant == null) { await ClearUiAsync(); await EnterAsync(current); }
                await phone.StopAsync();
                if (expected != epoch) return;
                // Open note or contact dialogs are bound to the old tenant and epoch, so they are
                // closed before the data is cleared.
                foreach (var window in OwnedWindows.Cast<Window>().ToArray()) window.Close();
                context = current; epoch++; directory = Array.Empty<DirectoryUser>(); contacts = Array.Empty<PersonalContact>();
                HistoryList.ItemsSource = null; RenderDirectory(); RenderContacts();
                // EnterAsync bumps epoch again and starts a fresh refresh and poll for the new
                // account.
                await EnterAsync(current);
                return;
            }
            if (!offline && Tenant is { } tenant)
            {
                var presence = await api.HeartbeatAsync(tenant, context?.Device.PreferredExtension?.Id);
                // The server's presence is applied only if this poll still belongs to the current
                // session and the user has not changed presence since it started.
                if (expected == epoch && revision == presenceRevision && !presenceUpdating)
                {
                    manualPresence = presence.ManualState;
                    SetPresenceSelection(manualPresence);
                }
                // Automatic reconnection, done only with no calls in progress so a live call is
                // never torn down.
                if (expected == epoch && phone.Registration is RegistrationState.Failed or RegistrationState.Offline && phone.Calls.Count == 0) await PreparePhoneAsync();
            }
        });
        // Run absorbs failures from MeAsync and HeartbeatAsync, so the guard is cleared after both
        // success and error.
        polling = false;
    }

    /// <summary>
    /// Loads team, contacts and history in parallel. A failed list keeps its previous contents and
    /// is named in the status line. A call made while a refresh is running is dropped by the
    /// updating guard.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (Tenant is not { } tenant || updating) return;
        updating = true; var expected = epoch; var errors = new List<string>();
        DataStatus.Text = "A atualizar…";
        try
        {
            Task[] tasks = [
                Load(() => api.GetDirectoryAsync(tenant), data => { directory = data; RenderDirectory(); }, "equipa"),
                Load(() => api.GetContactsAsync(tenant), data => { contacts = data; RenderContacts(); }, "contactos"),
                Load(() => api.GetHistoryAsync(tenant), data => { HistoryList.ItemsSource = data; HistoryEmpty.Visibility = data.Count == 0 ? Visibility.Visible : Visibility.Collapsed; }, "histórico")
            ];
            await Task.WhenAll(tasks);
            // Example: if the team and history requests fail, the status reads "Não foi possível
            // atualizar: equipa, histórico." and those two lists still show the data they had.
            if (expected == epoch)
                DataStatus.Text = errors.Count > 0 ? "Não foi possível atualizar: " + string.Join(", ", errors) + ". Os dados anteriores foram mantidos." : "Atualizado às " + DateTime.Now.ToString("HH:mm");
        }
        finally
        {
            updating = false;
            // A refresh dropped by the updating guard during an account switch would otherwise
            // never run, so one is repeated here for the new session.
            if (expected != epoch && context != null) await RefreshAsync();
        }
        // Applies a result only if the session is unchanged and turns any non-cancellation failure
        // into a label in errors. Continuations resume on the UI thread, so the shared list is
        // updated from one thread.
        async Task Load<T>(Func<Task<T>> request, Action<T> apply, string label)
        {
            try { var value = await request(); if (expected == epoch) apply(value); }
            catch (OperationCanceledException)
            {
            }
            catch { errors.Add(label); }
        }
    }

    private record TeamRow(string Name, string Number, string Detail);

    private void RenderDirectory()
    {
        // Returns when called before the list control exists, because search-box events can fire
        // while the XAML is still loading.
        if (TeamList == null) return;
        var filter = TeamSearch.Text.Trim();
        // Produces one row per extension, so a user with extensions 201 and 202 appears twice. The
        // name matches case-insensitively and the number as a plain substring. An empty filter
        // matches every row.
        var entries = directory.SelectMany(user => user.Extensions.Select(extension => new TeamRow(user.Name, extension.Number, extension.Number + " · " + user.Presence.Label)))
            .Where(row => row.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase) || row.Number.Contains(filter))
            .OrderBy(row => row.Name).ThenBy(row => row.Number)
            .ToArray();
        TeamList.ItemsSource = entries;
        TeamEmpty.Visibility = entries.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RenderContacts()
    {
        if (ContactsList == null) return;
        var filter = ContactSearch.Text.Trim();
        // Same filter rules as the team list: case-insensitive name or substring of the number. An
        // empty search shows every contact.
        var entries = contacts.Where(row => row.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase) || row.Number.Contains(filter))
            .OrderBy(row => row.Name)
            .ToArray();
        ContactsList.ItemsSource = entries;
        ContactsEmpty.Visibility = entries.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void TeamSearchChanged(object sender, TextChangedEventArgs e) => RenderDirectory();
    private void ContactSearchChanged(object sender, TextChangedEventArgs e) => RenderContacts();
    private async void RefreshClick(object sender, RoutedEventArgs e) => await Run(RefreshAsync);
    private async void ReconnectClick(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        // MeAsync first, so an expired session is reported through SessionExpired instead of a
        // confusing SIP error.
        await api.MeAsync();
        await PreparePhoneAsync();
    });
    private async void DialClick(object sender, RoutedEventArgs e) => await Run(() => phone.DialAsync(PhoneNumber.Require(Number.Text)));
    /// <summary>
    /// Enter in the number box dials, and Handled stops the key from also reaching other handlers.
    /// </summary>
    private void NumberKeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { e.Handled = true; DialClick(sender, e); } }
    private async void TeamCallClick(object sender, RoutedEventArgs e) => await Run(() => phone.DialAsync(PhoneNumber.Require((string)((Button)sender).Tag)));
    private async void DigitClick(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        var digit = (string)((Button)sender).Content;
        // Keypad digits go as DTMF to the first connected call that is not on local hold. With no
        // calls they type into the number box. A ringing or held call rejects them.
        var call = phone.Calls.FirstOrDefault(c => c.State == PhoneState.Connected && !c.LocalHold);
        if (call != null) await phone.DtmfAsync(call.Id, digit);
        else if (phone.Calls.Count == 0) { Number.Text += digit; Number.CaretIndex = Number.Text.Length; Number.Focus(); }
        else throw new InvalidOperationException("Aguarda pelo atendimento ou retoma a chamada para usar o teclado.");
    });
    private async void ConsultClick(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        if (Tenant is not { } tenant) return; var expected = epoch;
        // Consultation needs exactly one call. With two or more, SingleOrDefault throws, and Run
        // shows that exception's message.
        var call = phone.Calls.SingleOrDefault();
        if (call == null || !call.Connected) throw new InvalidOperationException("Atende uma chamada antes de consultar um colega.");
        var target = (string)((Button)sender).Tag;
        var directory = await api.GetDirectoryAsync(tenant);
        if (expected != epoch) return;
        // The directory is fetched fresh, and its distinct extension numbers are passed along with
        // the chosen target.
        await phone.ConsultAsync(call.Id, target, directory.SelectMany(user => user.Extensions).Select(extension => extension.Number).Distinct().ToArray());
    });

    /// <summary>
    /// Rebuilds the phone area from scratch on every phone change: the status text (offline, then
    /// suspended, then registration), button states, one card per call, the consult card, and the
    /// ring alert.
    /// </summary>
    private void RenderPhone()
    {
        if (exiting) return;
        PhoneStatus.Text = offline
            ? "Offline neste PC"
            : suspended ? "PC suspenso" : phone.Registration switch
            {
                RegistrationState.Registered => "Telefone ligado",
                RegistrationState.Registering => "A ligar o telefone…",
                RegistrationState.Failed => "Sem ligação telefónica",
                _ => "Telefone desligado"
            };
        // The tray tooltip mirrors the status so the state stays visible while the window is
        // hidden.
        tray.Text = "IxbeNo · " + PhoneStatus.Text; ReconnectButton.IsEnabled = context != null && !offline && phone.Calls.Count == 0;
        DialButton.IsEnabled = !offline && phone.Registration == RegistrationState.Registered && phone.Calls.Count == 0;
        // Keep the display on only while a call is connected.
        var calls = phone.Calls;
        // Win32 flags: 0x80000000 is ES_CONTINUOUS and 0x2 is ES_DISPLAY_REQUIRED. Sending the
        // continuous flag alone clears the display request again.
        SetThreadExecutionState(calls.Any(c => c.Connected) ? 0x80000002u : 0x80000000u);
        CallsPanel.Children.Clear();
        foreach (var call in calls)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = call.Label, FontWeight = FontWeights.SemiBold, FontSize = 22 });
            panel.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(call.Number) ? "Número reservado" : call.Number, FontSize = 28, Margin = new Thickness(0, 10, 0, 12) });
            if (call.State == PhoneState.Ringing && !call.AnswerPending)
                AddAction(panel, "Atender", () => phone.AnswerAsync(call.Id), "Primary");
            if (call.Connected)
            {
                AddAction(panel, call.Muted ? "Ativar microfone" : "Silenciar", () => phone.ToggleMuteAsync(call.Id));
                // Hold is not offered during a consultation, since the phone controller manages
                // both legs then.
                if (!phone.Consulting) AddAction(panel, call.LocalHold ? "Retomar" : "Colocar em espera", () => phone.ToggleHoldAsync(call.Id));
            }
            AddAction(panel, call.State == PhoneState.Ringing ? "Recusar" : "Terminar", () => phone.EndAsync(call.Id), "Danger");
            CallsPanel.Children.Add(new Border { Style = (Style)FindResource("Card"), Background = new SolidColorBrush(Color.FromRgb(221, 249, 240)), Child = panel });
        }
        if (phone.Consulting)
        {
            var actions = new StackPanel();
            actions.Children.Add(new TextBlock { Text = phone.Transferring ? "A confirmar transferência…" : "Consulta ao colega", FontWeight = FontWeights.SemiBold });
            // Both consult actions are disabled while a transfer is being confirmed, so it cannot
            // be completed or cancelled twice.
            AddAction(actions, "Concluir transferência", () => phone.CompleteTransferAsync(), "Primary", !phone.Transferring);
            AddAction(actions, "Cancelar e retomar", () => phone.CancelConsultAsync(), enabled: !phone.Transferring);
            CallsPanel.Children.Add(new Border { Style = (Style)FindResource("Card"), Child = actions });
        }
        var ringingCall = calls.FirstOrDefault(call => call.State == PhoneState.Ringing);
        // lastIncomingId makes the sound and balloon fire once per new ringing call rather than on
        // every re-render. The ringing timer handles the repeats.
        if (ringingCall == null) { ringing.Stop(); lastIncomingId = null; }
        else if (lastIncomingId != ringingCall.Id)
        {
            lastIncomingId = ringingCall.Id; ringing.Start(); SystemSounds.Hand.Play();
            tray.ShowBalloonTip(10000, "Chamada recebida", string.IsNullOrEmpty(ringingCall.Number) ? "Abre o IxbeNo para atender." : ringingCall.Number, Forms.ToolTipIcon.Info);
        }
    }

    private void AddAction(Panel panel, string title, Func<Task> action, string? style = null, bool enabled = true)
    {
        var button = new Button { Content = title, IsEnabled = enabled };
        if (style != null) button.Style = (Style)FindResource(style);
        // The button is disabled while the action runs to block double clicks. Run absorbs errors,
        // so it is always re-enabled, unless a re-render has already replaced it.
        button.Click += async (_, _) => { button.IsEnabled = false; await Run(action); button.IsEnabled = true; };
        panel.Children.Add(button);
    }

    private void SetPresenceSelection(string value)
    {
        // Setting SelectedItem raises SelectionChanged, and this flag makes PresenceChanged ignore
        // that programmatic change. An unknown value leaves the selection as it was.
        presenceUpdating = true;
        foreach (ComboBoxItem item in Presence.Items)
            if ((string)item.Tag == value) Presence.SelectedItem = item;
        presenceUpdating = false;
    }

    private async void PresenceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (presenceUpdating || context == null || Presence.SelectedItem is not ComboBoxItem item || Tenant is not { } tenant) return;
        var selected = (string)item.Tag; var expected = epoch;
        // Bumped before any await so a heartbeat already in flight will not overwrite this choice
        // with older server state.
        presenceRevision++;
        presenceUpdating = true; Presence.IsEnabled = false;
        await Run(async () =>
        {
            // Offline is local to this PC: no server call is made. The flag is persisted, and the
            // epoch bump cancels pending work before the phone is stopped.
            if (selected == "offline")
            {
                // Declining the prompt returns early, and the code after Run restores the previous
                // selection from offline and manualPresence.
                if (phone.Calls.Count > 0 && MessageBox.Show(this, "Ficar offline termina a chamada neste PC. Continuar?", "IxbeNo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                vault.WriteData(OfflineKey, true); offline = true; epoch++;
                await phone.StopAsync();
            }
            else
            {
                // Any other choice is sent to the server first. The offline flag is cleared only
                // once it is accepted, and then the phone is registered again.
                var presence = await api.SetPresenceAsync(tenant, selected);
                if (expected != epoch) return;
                vault.WriteData(OfflineKey, false); offline = false; manualPresence = presence.ManualState;
                await PreparePhoneAsync();
            }
        });
        // Runs after success, failure or cancellation, so the box always ends up showing the state
        // that actually applies.
        presenceUpdating = false; Presence.IsEnabled = true; SetPresenceSelection(offline ? "offline" : manualPresence); RenderPhone();
    }

    private async void LogoutClick(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        if (phone.Calls.Count > 0 && MessageBox.Show(this, "Sair da conta termina as chamadas neste PC. Continuar?", "IxbeNo", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // A logout has to invalidate an access token that may already be with the
        // process/network stack. Never delay or weaken that revocation behind
        // local call cleanup.
        var logout = api.LogoutAsync();
        // Local cleanup runs while the revocation request is in flight. Its failure is only
        // reported after the UI is already signed out.
        await ClearUiAsync();
        try { await logout; }
        catch { Message("A conta foi fechada neste PC. Não foi possível confirmar a revogação no servidor; volta a ligar a rede para gerir as sessões da conta."); }
    });

    private async Task ClearUiAsync()
    {
        // epoch is bumped first so every awaited operation from the session discards its result.
        // offline is reset because the next account reads its own per-device flag.
        epoch++; heartbeat.Stop(); networkDebounce.Stop(); ringing.Stop(); context = null; offline = false;
        foreach (var window in OwnedWindows.Cast<Window>().ToArray()) window.Close();
        directory = Array.Empty<DirectoryUser>(); contacts = Array.Empty<PersonalContact>();
        HistoryList.ItemsSource = null; RenderDirectory(); RenderContacts();
        AppScroll.Visibility = AccountBar.Visibility = Visibility.Collapsed; LoginScroll.Visibility = Visibility.Visible;
        Number.Clear(); TeamSearch.Clear(); ContactSearch.Clear(); manualPresence = "disponivel";
        LoginButton.IsDefault = true; LoginButton.IsEnabled = true; LoginButton.Content = "Entrar"; Password.Clear();
        // The phone is stopped last, after the UI already shows the login screen, and RenderPhone
        // then clears the call cards and the display request.
        await phone.StopAsync(); RenderPhone();
    }

    private async void AddContactClick(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        if (Tenant is not { } tenant) return;
        var expected = epoch;
        var window = Dialog("Novo contacto"); var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "Nome" }); var name = new TextBox(); panel.Children.Add(name);
        panel.Children.Add(new TextBlock { Text = "Número ou extensão" }); var number = new TextBox(); panel.Children.Add(number);
        var error = new TextBlock { Foreground = Brushes.DarkRed }; panel.Children.Add(error);
        var save = new Button { Content = "Guardar", Style = (Style)FindResource("Primary") }; panel.Children.Add(save);
        save.Click += async (_, _) =>
        {
            save.IsEnabled = false;
            // A dialog that outlives its session is closed without saving. After a successful save
            // the lists are refreshed so the new contact appears.
            try { if (expected != epoch) { window.Close(); return; } await api.SaveContactAsync(tenant, name.Text, number.Text); window.Close(); await RefreshAsync(); }
            catch (Exception ex) { error.Text = ex is ApiException ? ex.Message : "Não foi possível guardar. Tenta novamente."; }
            finally { save.IsEnabled = true; }
        };
        // ShowDialog blocks in a nested message loop until the dialog closes. The awaited
        // completed task only gives the lambda an await.
        window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; window.ShowDialog(); await Task.CompletedTask;
    });

    private async void NoteClick(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        var tenant = Tenant;
        if (tenant == null || context == null) return;
        var row = (CallHistoryItem)((Button)sender).Tag;
        var expected = epoch;
        // Drafts are scoped to both user and tenant, so another account on this PC never sees
        // them.
        var scope = "notes-" + context.User.Id + "-" + context.Tenant!.Id;
        var saved = vault.ReadData<List<CallNoteDraft>>(scope) ?? new List<CallNoteDraft>();
        // An existing draft for this call is reused. Otherwise a new one gets a fresh Guid as its
        // id, which the vault updates match on.
        var draft = saved.FirstOrDefault(item => item.CallId == row.Identity) ?? new CallNoteDraft(Guid.NewGuid(), row.Identity, row.Number, "", row.From, row.To, row.WhenIso);
        var window = Dialog("Notas da chamada"); var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = row.Number + " · " + row.DisplayTime, FontWeight = FontWeights.SemiBold });
        var savedNotes = new TextBlock { Text = "A ler notas guardadas…", Margin = new Thickness(0, 16, 0, 16) }; panel.Children.Add(savedNotes);
        // A draft with submitted text is locked, so a retry resends exactly the same note.
        var editor = new TextBox { Text = draft.SubmittedText ?? draft.Text, IsReadOnly = draft.SubmittedText != null, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 180, MaxLength = 5000, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; panel.Children.Add(editor);
        var status = new TextBlock { Text = draft.SubmittedText != null ? "Envio anterior por confirmar. Repete o envio do mesmo texto." : "O rascunho fica protegido neste PC até ser guardado.", FontSize = 16 }; panel.Children.Add(status);
        editor.TextChanged += (_, _) =>
        {
            if (expected != epoch || draft.SubmittedText != null) return;
            // Every keystroke replaces this draft in the vault by id, so text survives a crash or
            // an accidental close.
            try { draft = draft with { Text = editor.Text }; vault.UpdateData<List<CallNoteDraft>>(scope, saved => { saved ??= new(); saved.RemoveAll(item => item.Id == draft.Id); saved.Add(draft); return saved; }); }
            catch { status.Text = "Não foi possível proteger o rascunho. Copia o texto antes de fechar."; }
        };
        var save = new Button { Content = "Guardar nota", Style = (Style)FindResource("Primary") }; panel.Children.Add(save);
        save.Click += async (_, _) =>
        {
            save.IsEnabled = false;
            try
            {
                if (expected != epoch) { window.Close(); return; }
                if (string.IsNullOrWhiteSpace(editor.Text)) throw new InvalidOperationException("Escreve a nota antes de guardar.");
                // The frozen draft is written to the vault before the request, so a failure or
                // lost reply leaves it there to be resent when the dialog opens again.
                draft = (draft with { Text = editor.Text }).Freeze();
                vault.UpdateData<List<CallNoteDraft>>(scope, saved => { saved ??= new(); saved.RemoveAll(item => item.Id == draft.Id); saved.Add(draft); return saved; });
                editor.IsReadOnly = true;
                var result = await api.SaveNoteAsync(draft, tenant);
                if (expected != epoch) { window.Close(); return; }
                if (!result.Ok) throw new InvalidOperationException("O serviço não confirmou a nota. Tenta novamente.");
                // The draft is removed only after the service confirms it. A Pending result still
                // counts as received.
                vault.UpdateData<List<CallNoteDraft>>(scope, saved => { saved ??= new(); saved.RemoveAll(item => item.Id == draft.Id); return saved; });
                window.Close(); Message(result.Pending == true ? "Nota recebida. Será associada quando a chamada terminar de sincronizar." : "Nota guardada.");
            }
            catch (Exception ex) { status.Text = ex is ApiException or InvalidOperationException ? ex.Message : "O envio não foi confirmado. O rascunho foi mantido; tenta novamente."; }
            finally { save.IsEnabled = true; }
        };
        window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        window.Loaded += async (_, _) =>
        {
            try
            {
                var notes = await api.GetCallNotesAsync(tenant, row);
                // Each note shows its author (or "Equipa"), an optional formatted time when
                // CreatedAtIso parses, and the note text, with a blank line between notes.
                if (expected == epoch) savedNotes.Text = notes.Count == 0 ? "Sem notas guardadas nesta chamada." : string.Join("\n\n", notes.Select(note => (note.Author?.Name ?? "Equipa") + (DateTimeOffset.TryParse(note.CreatedAtIso, out var occurred) ? " · " + CallTime.Format(occurred) : "") + "\n" + note.Note));
            }
            catch { savedNotes.Text = "Não foi possível ler as notas existentes."; }
        };
        window.ShowDialog(); await Task.CompletedTask;
    });

    /// <summary>
    /// Modal owned dialog of 620×680, reduced to the work area on small screens.
    /// </summary>
    private Window Dialog(string title) => new()
    {
        Title = title, Owner = this, Width = Math.Min(620, SystemParameters.WorkArea.Width),
        Height = Math.Min(680, SystemParameters.WorkArea.Height), MinWidth = 440, MinHeight = 400,
        WindowStartupLocation = WindowStartupLocation.CenterOwner
    };
    private void SoundClick(object sender, RoutedEventArgs e) => Open("ms-settings:sound");
    private void RecoveryClick(object sender, RoutedEventArgs e) => Open("https://desk.example");
    private void Open(string uri)
    {
        // UseShellExecute lets Windows open the settings URI or web address with its registered
        // handler.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch { Message("Não foi possível abrir as definições ou o browser."); }
    }
    /// <summary>
    /// NetworkChange raises its events on a background thread. Restarting the timer means a burst
    /// of changes yields one tick 800 ms after the last one.
    /// </summary>
    private void NetworkChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(() => { networkDebounce.Stop(); networkDebounce.Start(); });
    private void AvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => NetworkChanged(sender, e);
    /// <summary>
    /// SystemEvents also raises its events on another thread, so the handling is queued onto the
    /// dispatcher.
    /// </summary>
    private void PowerChanged(object? sender, PowerModeChangedEventArgs e) => Dispatcher.BeginInvoke(async () => await Run(async () =>
    {
        // On suspend, the epoch bump abandons pending work before the phone is stopped, and the
        // suspended flag keeps polling and registration off until resume.
        if (e.Mode == PowerModes.Suspend) { suspended = true; epoch++; await phone.StopAsync(); }
        // On resume, the poll checks the account again before the phone is registered once more.
        if (e.Mode == PowerModes.Resume) { suspended = false; await PollAsync(); await PreparePhoneAsync(); }
    }));
    private void WindowSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // SizeChanged can fire before the named panels are connected.
        if (PhonePanel == null) return;
        // Telephony should dominate a small window: put it above the content rather
        // than squeezing the calls and keypad into a narrow side rail.
        var compact = ActualWidth < 960;
        // Example: at 800 px wide the phone panel spans both columns in row 0 and the content
        // moves below it in row 1. At 1200 px they sit side by side with a 360 px phone column.
        PhoneColumn.Width = compact ? new GridLength(1, GridUnitType.Star) : new GridLength(360);
        Grid.SetColumn(ContentPanel, compact ? 0 : 1); Grid.SetRow(ContentPanel, compact ? 1 : 0);
        Grid.SetColumnSpan(PhonePanel, compact ? 2 : 1); Grid.SetColumnSpan(ContentPanel, compact ? 2 : 1);
        PhonePanel.Margin = compact ? new Thickness(0, 0, 0, 20) : new Thickness(0, 0, 20, 0);
    }
    private void WindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (exiting) return;
        // Closing only hides the window so calls can still arrive. Only ExitAsync sets exiting and
        // lets the window really close.
        e.Cancel = true; Hide();
        tray.ShowBalloonTip(4000, "IxbeNo continua aberto", context != null && !offline && phone.Registration == RegistrationState.Registered ? "Continuas a receber chamadas enquanto o PC estiver ligado e com rede." : "Abre a app para verificar a conta e a ligação do telefone.", Forms.ToolTipIcon.Info);
    }
    private async Task ExitAsync()
    {
        if (exiting) return;
        if (phone.Calls.Count > 0 && MessageBox.Show(this, "Sair termina as chamadas neste PC. Continuar?", "IxbeNo", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // exiting is set first so RenderPhone and WindowClosing stop reacting during teardown. The
        // epoch bump makes pending operations drop their results.
        exiting = true; epoch++; heartbeat.Stop(); ringing.Stop(); networkDebounce.Stop();
        // Static system events would otherwise keep calling into a disposed window.
        NetworkChange.NetworkAddressChanged -= NetworkChanged;
        NetworkChange.NetworkAvailabilityChanged -= AvailabilityChanged;
        SystemEvents.PowerModeChanged -= PowerChanged;
        // The finally block shuts down and clears the display request even if disposing the phone
        // throws.
        try { await phone.DisposeAsync(); }
        finally { api.Dispose(); tray.Visible = false; tray.Dispose(); SetThreadExecutionState(0x80000000u); Application.Current.Shutdown(); }
    }
}

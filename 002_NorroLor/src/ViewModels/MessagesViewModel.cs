/*
 * Mirrors the state of a messaging service into bindable properties for a screen that lists,
 * filters, pages and opens SMS and WhatsApp conversations, and sends replies. Service events reach
 * handlers that move work onto the UI thread. There the handlers copy service lists into
 * properties, rebuild the filtered and paged conversation list, and rebuild the message list of
 * the open conversation. Assigning SelectedConversation starts a chain that resolves the contact
 * name, picks a channel, defaults the device and account, and merges service messages with locally
 * stored outgoing ones. Compose mode (IsComposing plus ComposePhone) stands in for a selection
 * when no conversation exists yet. Sending in that mode then selects a matching or placeholder
 * conversation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using NorroLor.Helpers;
using NorroLor.Models;
using NorroLor.Services;

namespace NorroLor.ViewModels;

public class MessagesViewModel : ObservableObject
{
    private readonly SMSWapiService _smsWapi;
    private readonly SettingsService _settings;
    private readonly ContactsService _contacts;
    /// <summary>
    /// Every SearchText change stops and restarts this timer, so message-body filtering runs only
    /// after 300 ms pass with no further change.
    /// </summary>
    private readonly DispatcherTimer _searchDebounceTimer;

    // Conversations
    private ObservableCollection<SMSConversation> _conversations = new();
    private SMSConversation? _selectedConversation;
    private ObservableCollection<SMSConversation> _filteredConversations = new();
    /// <summary>
    /// SearchFilter matches phone, display phone or contact name and refilters at once, while
    /// _searchText matches message bodies and waits for the debounce timer.
    /// </summary>
    private string _searchFilter = "";
    private string _searchText = "";
    /// <summary>
    /// Caps how many filtered conversations are put into FilteredConversations; each load-more
    /// click raises it by 50.
    /// </summary>
    private int _conversationsPageSize = 50;

    // Messages for selected conversation
    private ObservableCollection<SMSMessage> _allMessages = new();
    private string _selectedDeviceId = "";
    private int _selectedSim = 1;
    private string _selectedWhatsAppAccount = "";
    private string _replyText = "";

    // Compose new
    private string _composePhone = "";

    // Devices / accounts
    private List<SMSDevice> _devices = new();
    private List<WhatsAppAccount> _whatsAppAccounts = new();

    // Status
    private bool _isEnabled;
    private bool _isLoading;
    private bool _isSending;
    private string? _lastError;
    /// <summary>
    /// Number of conversations that pass both filters before the page cut, so HasMoreConversations
    /// can compare it with the page size.
    /// </summary>
    private int _filteredTotalCount;
    private int _unreadCount;

    // Channel selection
    private MessageChannel _selectedChannel;
    private bool _isComposing;

    // Subscription
    private SMSWapiSubscription? _subscription;

    public ObservableCollection<SMSConversation> Conversations
    {
        get => _conversations;
        set => SetProperty(ref _conversations, value);
    }

    public ObservableCollection<SMSConversation> FilteredConversations
    {
        get => _filteredConversations;
        set => SetProperty(ref _filteredConversations, value);
    }

    public SMSConversation? SelectedConversation
    {
        get => _selectedConversation;
        set
        {
            // The follow-up work runs only when the reference actually changes.
            // SyncConversationsFromService writes the field directly, so swapping in a fresh
            // instance of the same conversation skips this chain.
            if (SetProperty(ref _selectedConversation, value))
            {
                OnSelectedConversationChanged();
                OnPropertyChanged(nameof(HasSelectedConversation));
            }
        }
    }

    public bool HasSelectedConversation => _selectedConversation != null;

    public string SearchFilter
    {
        get => _searchFilter;
        set
        {
            if (SetProperty(ref _searchFilter, value))
                RecomputeFilteredConversations();
        }
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                // Stop followed by Start restarts the full 300 ms interval rather than letting an
                // earlier countdown finish.
                _searchDebounceTimer.Stop();
                _searchDebounceTimer.Start();
            }
        }
    }

    public bool IsEnabled { get => _isEnabled; set => SetProperty(ref _isEnabled, value); }
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    public bool IsSending { get => _isSending; set => SetProperty(ref _isSending, value); }

    public string? LastError
    {
        get => _lastError;
        set
        {
            if (SetProperty(ref _lastError, value))
                OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_lastError);
    /// <summary>
    /// IsLoading's setter raises no notification for this property; RecomputeFilteredConversations
    /// raises it.
    /// </summary>
    public bool HasNoConversations => FilteredConversations.Count == 0 && !IsLoading;

    public int ConversationsPageSize
    {
        get => _conversationsPageSize;
        set
        {
            if (SetProperty(ref _conversationsPageSize, value))
                RecomputeFilteredConversations();
        }
    }

    /// <summary>
    /// Example: 120 matching conversations with page size 50 gives true; after two load-more clicks
    /// the page size is 150 and it gives false.
    /// </summary>
    public bool HasMoreConversations => _filteredTotalCount > _conversationsPageSize;

    /// <summary>
    /// Raising the page size goes through the setter, which reruns RecomputeFilteredConversations
    /// with the larger Take.
    /// </summary>
    public RelayCommand LoadMoreConversationsCommand =>
        new(() => ConversationsPageSize += 50);

    public int UnreadCount
    {
        get => _unreadCount;
        set => SetProperty(ref _unreadCount, value);
    }

    public ObservableCollection<SMSMessage> AllMessages
    {
        get => _allMessages;
        set => SetProperty(ref _allMessages, value);
    }

    public MessageChannel SelectedChannel
    {
        get => _selectedChannel;
        set { if (SetProperty(ref _selectedChannel, value)) OnPropertyChanged(nameof(CanSend)); }
    }

    public string SelectedDeviceId
    {
        get => _selectedDeviceId;
        set { if (SetProperty(ref _selectedDeviceId, value)) OnPropertyChanged(nameof(CanSend)); }
    }

    public int SelectedSim
    {
        get => _selectedSim;
        set => SetProperty(ref _selectedSim, value);
    }

    public string SelectedWhatsAppAccount
    {
        get => _selectedWhatsAppAccount;
        set { if (SetProperty(ref _selectedWhatsAppAccount, value)) OnPropertyChanged(nameof(CanSend)); }
    }

    public string ReplyText
    {
        get => _replyText;
        set { if (SetProperty(ref _replyText, value)) OnPropertyChanged(nameof(CanSend)); }
    }

    public bool CanSend
    {
        get
        {
            // Sending needs non-blank text, a target (an open conversation or a compose phone), no
            // send in progress, and an id for the chosen channel. Example: text "hi" on WhatsApp
            // with an empty account id yields false.
            if (string.IsNullOrWhiteSpace(_replyText)) return false;
            if (_selectedConversation == null && string.IsNullOrEmpty(_composePhone)) return false;
            if (_isSending) return false;
            return _selectedChannel switch
            {
                MessageChannel.SMS => !string.IsNullOrEmpty(_selectedDeviceId),
                MessageChannel.WhatsApp => !string.IsNullOrEmpty(_selectedWhatsAppAccount),
                _ => false,
            };
        }
    }

    public string ComposePhone
    {
        get => _composePhone;
        set { if (SetProperty(ref _composePhone, value)) OnPropertyChanged(nameof(CanSend)); }
    }

    public bool IsComposing
    {
        get => _isComposing;
        set => SetProperty(ref _isComposing, value);
    }

    public List<SMSDevice> Devices
    {
        get => _devices;
        set => SetProperty(ref _devices, value);
    }

    public List<WhatsAppAccount> WhatsAppAccounts
    {
        get => _whatsAppAccounts;
        set => SetProperty(ref _whatsAppAccounts, value);
    }

    public SMSWapiSubscription? Subscription
    {
        get => _subscription;
        set => SetProperty(ref _subscription, value);
    }

    /// <summary>
    /// Commands are created once in the constructor; SendMessageCommand is the only one given a
    /// can-execute check.
    /// </summary>
    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand ComposeNewCommand { get; }
    public RelayCommand<SMSConversation> SelectConversationCommand { get; }
    public AsyncRelayCommand SendMessageCommand { get; }
    public RelayCommand<string> SendSMSToCommand { get; }
    public RelayCommand<string> SendWhatsAppToCommand { get; }
    public RelayCommand ClearErrorCommand { get; }
    public RelayCommand DismissConversationCommand { get; }

    public MessagesViewModel(SMSWapiService smsWapi, SettingsService settings, ContactsService contacts)
    {
        _smsWapi = smsWapi;
        _settings = settings;
        _contacts = contacts;

        _searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // The tick stops the timer first, so one pause in typing leads to exactly one refilter
        // rather than one every 300 ms.
        _searchDebounceTimer.Tick += (_, _) => { _searchDebounceTimer.Stop(); RecomputeFilteredConversations(); };

        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        ComposeNewCommand = new RelayCommand(ComposeNew);
        SelectConversationCommand = new RelayCommand<SMSConversation>(SelectConversation);
        // The can-execute check reads CanSend, which is why the setters that feed CanSend raise
        // its change notification.
        SendMessageCommand = new AsyncRelayCommand(SendMessageAsync, () => CanSend);
        SendSMSToCommand = new RelayCommand<string>(SendSMSTo);
        SendWhatsAppToCommand = new RelayCommand<string>(SendWhatsAppTo);
        ClearErrorCommand = new RelayCommand(() => LastError = null);
        DismissConversationCommand = new RelayCommand(DismissConversation);

        // Subscribe to service events
        _smsWapi.ConversationsChanged += OnServiceConversationsChanged;
        _smsWapi.DevicesChanged += OnServiceDevicesChanged;
        _smsWapi.WhatsAppAccountsChanged += OnServiceWhatsAppAccountsChanged;
        _smsWapi.SubscriptionChanged += OnServiceSubscriptionChanged;
        _smsWapi.UnreadCountChanged += OnServiceUnreadCountChanged;
        _smsWapi.IsSendingChanged += OnServiceSendingChanged;
        _smsWapi.IsLoadingChanged += OnServiceLoadingChanged;
        _smsWapi.LastErrorChanged += OnServiceLastErrorChanged;

        // Sync initial state
        SyncFromService();

        // Set default channel
        _selectedChannel = _smsWapi.PreferredChannel();
        _selectedDeviceId = _smsWapi.PreferredDeviceId();
        _selectedSim = _smsWapi.PreferredSim();
        _selectedWhatsAppAccount = _smsWapi.PreferredWhatsAppAccount();
        // Messaging counts as enabled only when the settings flag is on and an API secret is
        // non-empty.
        IsEnabled = _settings.SmsWapiSettings.Enabled && !string.IsNullOrEmpty(_settings.SmsWapiSettings.ApiSecret);
    }

    // ── Service event handlers ──

    private void OnServiceConversationsChanged()
    {
        // Order matters: the sync refreshes the selected instance before RecomputeAllMessages
        // reads its Phone and messages.
        InvokeOnUI(() =>
        {
            SyncConversationsFromService();
            RecomputeFilteredConversations();
            RecomputeAllMessages();
        });
    }

    private void OnServiceDevicesChanged()
    {
        InvokeOnUI(() =>
        {
            Devices = _smsWapi.Devices;
            // Keeps the current device if the new list still contains it; otherwise falls back to
            // the first device, or "" when the list is empty.
            if (string.IsNullOrEmpty(_selectedDeviceId) || !Devices.Any(d => d.Id == _selectedDeviceId))
                SelectedDeviceId = Devices.FirstOrDefault()?.Id ?? "";
        });
    }

    private void OnServiceWhatsAppAccountsChanged()
    {
        InvokeOnUI(() =>
        {
            WhatsAppAccounts = _smsWapi.WhatsAppAccounts;
            // Same rule as devices: keep a still-listed account, else take the first, else "".
            if (string.IsNullOrEmpty(_selectedWhatsAppAccount) || !WhatsAppAccounts.Any(a => a.Id == _selectedWhatsAppAccount))
                SelectedWhatsAppAccount = WhatsAppAccounts.FirstOrDefault()?.Id ?? "";
        });
    }

    private void OnServiceSubscriptionChanged()
    {
        InvokeOnUI(() => Subscription = _smsWapi.Subscription);
    }

    private void OnServiceUnreadCountChanged()
    {
        InvokeOnUI(() => UnreadCount = _smsWapi.UnreadCount);
    }

    private void OnServiceSendingChanged()
    {
        // IsSending's own setter does not notify CanSend, so it is raised here.
        InvokeOnUI(() => { IsSending = _smsWapi.IsSending; OnPropertyChanged(nameof(CanSend)); });
    }

    private void OnServiceLoadingChanged()
    {
        // Loading is true while either messages or devices are being fetched.
        InvokeOnUI(() => IsLoading = _smsWapi.IsLoadingMessages || _smsWapi.IsLoadingDevices);
    }

    private void OnServiceLastErrorChanged()
    {
        InvokeOnUI(() => LastError = _smsWapi.LastError);
    }

    /// <summary>
    /// Called only from the constructor, directly on the calling thread without InvokeOnUI.
    /// </summary>
    private void SyncFromService()
    {
        Devices = _smsWapi.Devices;
        WhatsAppAccounts = _smsWapi.WhatsAppAccounts;
        Subscription = _smsWapi.Subscription;
        UnreadCount = _smsWapi.UnreadCount;
        IsLoading = _smsWapi.IsLoadingMessages || _smsWapi.IsLoadingDevices;
        IsSending = _smsWapi.IsSending;
        LastError = _smsWapi.LastError;
        SyncConversationsFromService();
        RecomputeFilteredConversations();
    }

    private void SyncConversationsFromService()
    {
        var serviceConversations = _smsWapi.Conversations;
        // A new collection replaces the old one, so bound views are reset through the property
        // change.
        Conversations = new ObservableCollection<SMSConversation>(serviceConversations);

        // Preserve selection
        if (_selectedConversation != null)
        {
            // Matches on Phone because the service may hand back a different instance for the same
            // conversation.
            var match = serviceConversations.FirstOrDefault(c => c.Phone == _selectedConversation.Phone);
            if (match != null && !ReferenceEquals(match, _selectedConversation))
            {
                // Preserve resolved contact name
                match.ContactName = _selectedConversation.ContactName;
                // Writing the field skips the setter, so channel and device choices stay as the
                // user left them; only the notification is raised.
                _selectedConversation = match;
                OnPropertyChanged(nameof(SelectedConversation));
            }
        }
    }

    private void RecomputeFilteredConversations()
    {
        // The filters are composed lazily and evaluated by the Take and Count below.
        var filtered = _conversations.AsEnumerable();

        if (!string.IsNullOrWhiteSpace(_searchFilter))
        {
            // Input is trimmed and compared case-insensitively. Example: " Ann " matches a contact
            // name of "Joanna".
            var filter = _searchFilter.Trim().ToLowerInvariant();
            filtered = filtered.Where(c =>
                c.Phone.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                c.DisplayPhone.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrEmpty(c.ContactName) && c.ContactName.Contains(filter, StringComparison.OrdinalIgnoreCase)));
        }

        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            var text = _searchText.Trim().ToLowerInvariant();
            // A conversation passes if any one of its messages contains the text.
            filtered = filtered.Where(c =>
                c.Messages.Any(m => m.Message.Contains(text, StringComparison.OrdinalIgnoreCase)));
        }

        FilteredConversations = new ObservableCollection<SMSConversation>(
            filtered.Take(_conversationsPageSize).ToList());
        // Count runs the whole query again over all conversations, giving the total before paging.
        _filteredTotalCount = filtered.Count();
        OnPropertyChanged(nameof(HasNoConversations));
        OnPropertyChanged(nameof(HasMoreConversations));
    }

    // ── Commands ──

    private async Task RefreshAsync()
    {
        // Fetches run one after another; each await completes before the next request starts.
        await _smsWapi.FetchDevicesAsync();
        await _smsWapi.FetchWhatsAppAccountsAsync();
        await _smsWapi.FetchAllMessagesAsync();
        await _smsWapi.FetchSubscriptionAsync();
    }

    private void ComposeNew()
    {
        // Clearing the selection first also empties AllMessages through
        // OnSelectedConversationChanged.
        SelectedConversation = null;
        IsComposing = true;
        ComposePhone = "";
        ReplyText = "";
        AllMessages = new ObservableCollection<SMSMessage>();
        // A new message starts from the service's preferred channel, device, SIM and account
        // rather than the previous conversation's.
        SelectedChannel = _smsWapi.PreferredChannel();
        SelectedDeviceId = _smsWapi.PreferredDeviceId();
        SelectedSim = _smsWapi.PreferredSim();
        SelectedWhatsAppAccount = _smsWapi.PreferredWhatsAppAccount();
    }

    private void SelectConversation(SMSConversation? conversation)
    {
        // A null argument from the view is ignored.
        if (conversation == null) return;
        IsComposing = false;
        ComposePhone = "";
        // The setter runs the selection chain before the conversation is marked read.
        SelectedConversation = conversation;
        _smsWapi.MarkConversationAsRead(conversation.Phone);
        // Zeroing the local count updates the list at once, without waiting for a service event.
        conversation.UnreadCount = 0;
    }

    private async Task SendMessageAsync()
    {
        // The trim repeats CanSend's check, so a direct call with blank text sends nothing.
        var text = _replyText.Trim();
        if (string.IsNullOrEmpty(text)) return;

        // Outside compose mode the target is the conversation's DisplayPhone, not its normalized
        // Phone.
        var phone = _isComposing
            ? _composePhone.Trim()
            : (_selectedConversation?.DisplayPhone ?? "");
        if (string.IsNullOrEmpty(phone)) return;

        // Clearing before the await empties the input box and turns CanSend false while the send
        // is pending.
        ReplyText = "";

        await _smsWapi.SendMessageTrackedAsync(
            _selectedChannel, phone, text,
            _selectedDeviceId, _selectedSim, _selectedWhatsAppAccount);

        // After a compose send, the normalized phone finds an existing conversation or builds a
        // placeholder with no messages that is not added to _conversations. RecomputeAllMessages
        // then fills it from local messages with the same normalized phone.
        if (_isComposing)
        {
            IsComposing = false;
            var normalizedPhone = SMSWapiService.NormalizePhone(phone);
            var conversation = _conversations.FirstOrDefault(c => c.Phone == normalizedPhone)
                ?? new SMSConversation
                {
                    Phone = normalizedPhone,
                    DisplayPhone = phone,
                    Messages = new List<SMSMessage>(),
                    LastMessage = null,
                    UnreadCount = 0,
                };
            SelectedConversation = conversation;
        }
    }

    /// <summary>
    /// Opens compose state for SMS, then switches to an existing conversation when one has the same
    /// normalized phone.
    /// </summary>
    private void SendSMSTo(string phone)
    {
        if (string.IsNullOrEmpty(phone)) return;
        IsComposing = true;
        ComposePhone = phone;
        SelectedConversation = null;
        SelectedChannel = MessageChannel.SMS;
        ReplyText = "";
        AllMessages = new ObservableCollection<SMSMessage>();
        SelectedDeviceId = _smsWapi.PreferredDeviceId();
        SelectedSim = _smsWapi.PreferredSim();

        // Auto-select if conversation exists
        var normalized = SMSWapiService.NormalizePhone(phone);
        var existing = _conversations.FirstOrDefault(c => c.Phone == normalized);
        if (existing != null)
        {
            IsComposing = false;
            SelectedConversation = existing;
            // Selecting runs AutoSelectChannel, which may choose WhatsApp, so SMS is set again
            // afterwards.
            SelectedChannel = MessageChannel.SMS;
        }
    }

    /// <summary>
    /// Public entry point: an existing conversation is opened and marked read; otherwise compose
    /// mode starts with all preferred defaults and no forced channel.
    /// </summary>
    public void OpenForPhone(string? phone)
    {
        if (string.IsNullOrEmpty(phone)) return;
        var normalized = SMSWapiService.NormalizePhone(phone);
        var existing = _conversations.FirstOrDefault(c => c.Phone == normalized);
        if (existing != null)
        {
            IsComposing = false;
            ComposePhone = "";
            SelectedConversation = existing;
            _smsWapi.MarkConversationAsRead(existing.Phone);
            existing.UnreadCount = 0;
        }
        else
        {
            IsComposing = true;
            ComposePhone = phone;
            SelectedConversation = null;
            SelectedChannel = _smsWapi.PreferredChannel();
            ReplyText = "";
            AllMessages = new ObservableCollection<SMSMessage>();
            SelectedDeviceId = _smsWapi.PreferredDeviceId();
            SelectedSim = _smsWapi.PreferredSim();
            SelectedWhatsAppAccount = _smsWapi.PreferredWhatsAppAccount();
        }
    }

    /// <summary>
    /// WhatsApp counterpart of SendSMSTo; it resets the account but leaves the device and SIM as
    /// they are.
    /// </summary>
    private void SendWhatsAppTo(string phone)
    {
        if (string.IsNullOrEmpty(phone)) return;
        IsComposing = true;
        ComposePhone = phone;
        SelectedConversation = null;
        SelectedChannel = MessageChannel.WhatsApp;
        ReplyText = "";
        AllMessages = new ObservableCollection<SMSMessage>();
        SelectedWhatsAppAccount = _smsWapi.PreferredWhatsAppAccount();

        var normalized = SMSWapiService.NormalizePhone(phone);
        var existing = _conversations.FirstOrDefault(c => c.Phone == normalized);
        if (existing != null)
        {
            IsComposing = false;
            SelectedConversation = existing;
            // Reasserts WhatsApp after the selection chain's channel choice.
            SelectedChannel = MessageChannel.WhatsApp;
        }
    }

    /// <summary>
    /// Returns to the empty state while keeping the channel, device, SIM and account selections.
    /// </summary>
    private void DismissConversation()
    {
        SelectedConversation = null;
        IsComposing = false;
        ComposePhone = "";
        ReplyText = "";
        AllMessages = new ObservableCollection<SMSMessage>();
    }

    private void OnSelectedConversationChanged()
    {
        if (_selectedConversation == null)
        {
            AllMessages = new ObservableCollection<SMSMessage>();
            return;
        }

        // Order: name first, then channel, then device and account, then the merged message list.
        ResolveContactName(_selectedConversation);
        AutoSelectChannel(_selectedConversation);
        ApplyPreferredSelection();
        RecomputeAllMessages();
    }

    private void ResolveContactName(SMSConversation conversation)
    {
        // Looks up only when no name is set, using DisplayPhone; if no contact is found the name
        // stays empty.
        if (!string.IsNullOrEmpty(conversation.ContactName)) return;
        var contact = _contacts.LookupContact(conversation.DisplayPhone);
        if (contact != null)
            conversation.ContactName = contact.DisplayName;
    }

    private void AutoSelectChannel(SMSConversation conversation)
    {
        // One channel: use it. Several: use the last message's channel, or the preferred one if
        // there is none. None: use the preferred one. Example: SMS and WhatsApp with a last
        // message on WhatsApp selects WhatsApp.
        var channels = conversation.Channels;
        if (channels.Count == 1)
        {
            SelectedChannel = channels.First();
        }
        else if (channels.Count > 1)
        {
            // Both - use last message direction, fallback to preferred
            if (conversation.LastMessage != null)
                SelectedChannel = conversation.LastMessage.Channel;
            else
                SelectedChannel = _smsWapi.PreferredChannel();
        }
        else
        {
            SelectedChannel = _smsWapi.PreferredChannel();
        }
    }

    private void ApplyPreferredSelection()
    {
        var preferredDevice = _smsWapi.PreferredDeviceId();
        // Uses the preferred device only if it is in the current list, else the first device; with
        // no devices the current value is kept.
        if (!string.IsNullOrEmpty(preferredDevice) && _devices.Any(d => d.Id == preferredDevice))
            SelectedDeviceId = preferredDevice;
        else if (_devices.Count > 0)
            SelectedDeviceId = _devices[0].Id;

        // The SIM always comes from the preference, with no check against the device.
        SelectedSim = _smsWapi.PreferredSim();

        var preferredAccount = _smsWapi.PreferredWhatsAppAccount();
        // Same rule as devices for the WhatsApp account.
        if (!string.IsNullOrEmpty(preferredAccount) && _whatsAppAccounts.Any(a => a.Id == preferredAccount))
            SelectedWhatsAppAccount = preferredAccount;
        else if (_whatsAppAccounts.Count > 0)
            SelectedWhatsAppAccount = _whatsAppAccounts[0].Id;
    }

    private void RecomputeAllMessages()
    {
        if (_selectedConversation == null)
        {
            AllMessages = new ObservableCollection<SMSMessage>();
            return;
        }

        var conversationPhone = _selectedConversation.Phone;
        var serviceConversations = _smsWapi.Conversations;
        var conversation = serviceConversations.FirstOrDefault(c => c.Phone == conversationPhone);
        // Prefers the service's current copy of the conversation; if it is gone, the selected
        // instance's messages are used.
        var conversationMessages = conversation?.Messages ?? _selectedConversation.Messages;

        // Merge with local outgoing messages
        var localMessages = _smsWapi.GetLocalMessages()
            .Where(m => SMSWapiService.NormalizePhone(m.Phone) == conversationPhone)
            .ToList();

        var dict = new Dictionary<int, SMSMessage>();
        foreach (var m in conversationMessages) dict[m.Id] = m;
        // Service messages win on equal Id; local ones only fill gaps. Example: service ids 1,2
        // and local ids 2,3 give 1,2,3, with id 2 from the service.
        foreach (var m in localMessages) if (!dict.ContainsKey(m.Id)) dict[m.Id] = m;

        // Sorted by Timestamp ascending.
        var merged = dict.Values.OrderBy(m => m.Timestamp).ToList();
        AllMessages = new ObservableCollection<SMSMessage>(merged);
    }

    private static void InvokeOnUI(Action action)
    {
        // With no application dispatcher the action runs inline.
        if (Application.Current?.Dispatcher == null)
        {
            action();
            return;
        }
        // On the UI thread it runs at once; from other threads BeginInvoke queues it and returns
        // without waiting.
        if (Application.Current.Dispatcher.CheckAccess())
            action();
        else
            Application.Current.Dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Undoes the constructor's event subscriptions so the service stops calling into this
    /// instance; the object is unusable for updates afterwards.
    /// </summary>
    public void Dispose()
    {
        _searchDebounceTimer.Stop();
        _smsWapi.ConversationsChanged -= OnServiceConversationsChanged;
        _smsWapi.DevicesChanged -= OnServiceDevicesChanged;
        _smsWapi.WhatsAppAccountsChanged -= OnServiceWhatsAppAccountsChanged;
        _smsWapi.SubscriptionChanged -= OnServiceSubscriptionChanged;
        _smsWapi.UnreadCountChanged -= OnServiceUnreadCountChanged;
        _smsWapi.IsSendingChanged -= OnServiceSendingChanged;
        _smsWapi.IsLoadingChanged -= OnServiceLoadingChanged;
        _smsWapi.LastErrorChanged -= OnServiceLastErrorChanged;
    }
}

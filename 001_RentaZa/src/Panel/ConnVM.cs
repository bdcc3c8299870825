/*
 * Backs one device row in the connection list. Each stored field (device ID, label, online flag,
 * hover, transient state, rate-limit text, add-to-group flag, filter flag) has a setter that
 * raises PropertyChanged for itself and for the computed properties that read it. Computed
 * properties such as EffectiveState, the badge texts and brushes, opacities and visibilities are
 * recalculated on each read, and most brush properties build a new SolidColorBrush each time.
 * NotifyLiveStateChanged groups the notifications for everything derived from EffectiveState, and
 * RefreshLocalization re-raises the properties whose text comes from Loc.T.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Buffers.Binary;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;
using RentaZa.Core;
using RentaZa.Core.Protocol;
using RentaZa.Media;

namespace RentaZa.Panel;

public sealed class ConnVM : INotifyPropertyChanged
{
    /// <summary>
    /// Generated once per instance as 32 hex digits without dashes unless set in an initializer; it
    /// is independent of DeviceId.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    private string _deviceId = "";
    /// <summary>
    /// There is no equality check, so every assignment raises notifications, including for SubText
    /// and IdSuffix, which both read DeviceId.
    /// </summary>
    public string DeviceId { get => _deviceId; set { _deviceId = value; OnChanged(); OnChanged(nameof(SubText)); OnChanged(nameof(IdSuffix)); } }

    private string _label = "";
    /// <summary>
    /// Initial and IdSuffix both read Label, so they are re-raised on every assignment.
    /// </summary>
    public string Label  { get => _label; set { _label = value; OnChanged(); OnChanged(nameof(Initial)); OnChanged(nameof(IdSuffix)); } }

    /// <summary>Adın yanında soluk gösterilen ID ("(12345678)").
    /// ID boşsa ya da etiket zaten ID'nin kendisiyse gösterilmez.</summary>
    public string IdSuffix =>
        (string.IsNullOrWhiteSpace(DeviceId) || Label == DeviceId) ? "" : $"({DeviceId})";

    private bool _online;
    public bool Online
    {
        get => _online;
        // There is no equality guard, so each assignment re-raises every Online-dependent
        // property. NotifyLiveStateChanged is needed because EffectiveState reports Hovered only
        // while the device is online.
        set
        {
            _online = value;
            // Cihaz yeniden çevrimiçi olunca "çevrimdışı tıklandı" geri bildirimi temizlenir;
            // satır tekrar seçime açık hale döner.
            if (_online && _transientState == ConnLiveState.OfflineClicked)
            {
                _transientState = ConnLiveState.None;
                OnChanged(nameof(TransientState)); OnChanged(nameof(ActionsVisibility));
            }
            OnChanged(); OnChanged(nameof(StatusText)); OnChanged(nameof(StatusBrush));
            OnChanged(nameof(CanWake)); OnChanged(nameof(AccentBrush));
            OnChanged(nameof(NameWeight)); OnChanged(nameof(NameBrush)); OnChanged(nameof(DotSize));
            OnChanged(nameof(RowOpacity));
            OnChanged(nameof(ConnectBtnOpacity));
            NotifyLiveStateChanged();
        }
    }

    private bool _isHovered;
    public bool IsHovered
    {
        get => _isHovered;
        set
        {
            // Repeated assignments of the same value raise nothing; only the EffectiveState group
            // depends on hover.
            if (_isHovered == value) return;
            _isHovered = value;
            OnChanged();
            NotifyLiveStateChanged();
        }
    }

    private ConnLiveState _transientState = ConnLiveState.None;
    public ConnLiveState TransientState
    {
        get => _transientState;
        set
        {
            // RowOpacity and ActionsVisibility are re-raised because both check for
            // OfflineClicked.
            if (_transientState == value) return;
            _transientState = value;
            OnChanged();
            OnChanged(nameof(RowOpacity));
            OnChanged(nameof(ActionsVisibility));
            NotifyLiveStateChanged();
        }
    }

    private string _rateLimitText = "";
    public string RateLimitText
    {
        get => _rateLimitText;
        set
        {
            // Null is stored as empty, so assigning null while the text is already empty is a
            // no-op.
            var v = value ?? "";
            if (_rateLimitText == v) return;
            var wasLimited = IsRateLimited;
            _rateLimitText = v;
            OnChanged();
            // Dependents are re-raised only when the text switches between empty and non-empty:
            // changing "30 s" to "29 s" raises RateLimitText alone.
            if (wasLimited != IsRateLimited)
            {
                OnChanged(nameof(IsRateLimited));
                OnChanged(nameof(RateLimitVisibility));
                OnChanged(nameof(RowOpacity));
                OnChanged(nameof(ConnectBtnOpacity));
                NotifyLiveStateChanged();
            }
        }
    }

    public bool IsRateLimited => !string.IsNullOrEmpty(_rateLimitText);
    public Visibility RateLimitVisibility => IsRateLimited ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Şu an geçerli durum: geçici bir durum (Connecting/Connected/OfflineClicked) varsa o;
    /// yoksa imleç üzerindeyken, cihaz çevrimiçi ve hız sınırı yoksa Hovered; aksi halde None.</summary>
    public ConnLiveState EffectiveState =>
        _transientState != ConnLiveState.None ? _transientState :
        (_isHovered && Online && !IsRateLimited) ? ConnLiveState.Hovered :
        ConnLiveState.None;

    /// <summary>
    /// Collapsed exactly when EffectiveState is None, meaning there is no transient state and no
    /// qualifying hover.
    /// </summary>
    public Visibility LiveBadgeVisibility => EffectiveState == ConnLiveState.None ? Visibility.Collapsed : Visibility.Visible;
    public string LiveBadgeText => EffectiveState switch
    {
        ConnLiveState.Hovered => Loc.T("Status_ReadyToConnect"),
        ConnLiveState.Connecting => Loc.T("Status_ConnectingBadge"),
        ConnLiveState.Connected => Loc.T("Status_ConnectedBadge"),
        ConnLiveState.OfflineClicked => Loc.T("Status_OfflineClicked"),
        _ => "",
    };
    /// <summary>
    /// Each non-None state gets a fresh brush per read; None falls back to the shared transparent
    /// brush, as it also does for the border and foreground below.
    /// </summary>
    public Brush LiveBadgeBg => EffectiveState switch
    {
        ConnLiveState.Hovered => new SolidColorBrush(Color.FromRgb(0xDC, 0xFC, 0xE7)),// yeşil
        ConnLiveState.Connecting => new SolidColorBrush(Color.FromRgb(0xE0, 0xE7, 0xFF)),// mavi
        ConnLiveState.Connected => new SolidColorBrush(Color.FromRgb(0xBB, 0xF7, 0xD0)),// yeşil
        ConnLiveState.OfflineClicked => new SolidColorBrush(Color.FromRgb(0xFE, 0xE2, 0xE2)),// kırmızı
        _ => Brushes.Transparent,
    };
    public Brush LiveBadgeBorder => EffectiveState switch
    {
        ConnLiveState.Hovered => new SolidColorBrush(Color.FromRgb(0x86, 0xEF, 0xAC)),
        ConnLiveState.Connecting => new SolidColorBrush(Color.FromRgb(0x81, 0x8C, 0xF8)),
        ConnLiveState.Connected => new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E)),
        ConnLiveState.OfflineClicked => new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71)),
        _ => Brushes.Transparent,
    };
    public Brush LiveBadgeFg => EffectiveState switch
    {
        ConnLiveState.Hovered => new SolidColorBrush(Color.FromRgb(0x15, 0x80, 0x3D)),
        ConnLiveState.Connecting => new SolidColorBrush(Color.FromRgb(0x37, 0x30, 0xA3)),
        ConnLiveState.Connected => new SolidColorBrush(Color.FromRgb(0x16, 0x65, 0x34)),
        ConnLiveState.OfflineClicked => new SolidColorBrush(Color.FromRgb(0x99, 0x1B, 0x1B)),
        _ => Brushes.Transparent,
    };
    /// <summary>Çevrimdışı cihaza tıklandığı geri bildirimi sırasında satır eylemlerini gizler.</summary>
    public Visibility ActionsVisibility => _transientState == ConnLiveState.OfflineClicked
        ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Dimmed to 0.45 when the device is offline or rate-limited, the same two inputs that suppress
    /// the Hovered state.
    /// </summary>
    public double ConnectBtnOpacity => (Online && !IsRateLimited) ? 1.0 : 0.45;

    /// <summary>
    /// Any setter that can change EffectiveState must call this so the badge visibility, text and
    /// three brushes refresh together.
    /// </summary>
    private void NotifyLiveStateChanged()
    {
        OnChanged(nameof(EffectiveState));
        OnChanged(nameof(LiveBadgeVisibility));
        OnChanged(nameof(LiveBadgeText));
        OnChanged(nameof(LiveBadgeBg));
        OnChanged(nameof(LiveBadgeBorder));
        OnChanged(nameof(LiveBadgeFg));
    }

    /// <summary>Dil değişince yerelleştirilmiş metinlere bağlı alanların yeniden okunmasını tetikler.</summary>
    public void RefreshLocalization()
    {
        OnChanged(nameof(StatusText));
        OnChanged(nameof(SubText));
        OnChanged(nameof(LiveBadgeText));
        OnChanged(nameof(AddToGroupText));
    }

    private bool _canAddToGroup;
    /// <summary>true iken satırda küçük bir "＋ Gruba Ekle" butonu gösterilir.</summary>
    public bool CanAddToGroup
    {
        get => _canAddToGroup;
        set
        {
            if (_canAddToGroup == value) return;
            _canAddToGroup = value;
            OnChanged(); OnChanged(nameof(AddToGroupVisibility));
            OnChanged(nameof(RowOpacity));
        }
    }
    public Visibility AddToGroupVisibility => _canAddToGroup ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Rebuilt from Loc.T on each read, which is why RefreshLocalization re-raises it.
    /// </summary>
    public string AddToGroupText => "＋ " + Loc.T("Menu_AddToGroup");

    /// <summary>
    /// AccentBrush, NameWeight, NameBrush, DotSize and CanWake all follow Online alone and are
    /// refreshed by its setter.
    /// </summary>
    public Brush AccentBrush => Online
        ? new SolidColorBrush(Color.FromRgb(34, 197, 94))
        : Brushes.Transparent;

    public FontWeight NameWeight => Online ? FontWeights.SemiBold : FontWeights.Normal;
    public Brush NameBrush => Online
        ? new SolidColorBrush(Color.FromRgb(15, 23, 42)) // #0F172A
        : new SolidColorBrush(Color.FromRgb(100, 116, 139)); // #64748B

    public double DotSize => Online ? 13 : 10;
    public bool CanWake => !Online;

    /// <summary>
    /// Trims the label and takes its first character upper-cased with the invariant culture: "  ali
    /// veli" gives "A", while a null, empty or blank label gives "?".
    /// </summary>
    public string Initial => string.IsNullOrWhiteSpace(Label) ? "?" : Label.Trim().Substring(0, 1).ToUpperInvariant();

    public string StatusText => Online ? Loc.T("Online_cap") : Loc.T("Offline_cap");
    public Brush StatusBrush => Online
        ? new SolidColorBrush(Color.FromRgb(34, 197, 94))
        : new SolidColorBrush(Color.FromRgb(148, 163, 184));
    /// <summary>
    /// The localized "Id" prefix, a space, then the raw device ID; an empty ID leaves only the
    /// prefix and the space.
    /// </summary>
    public string SubText => Loc.T("Id") + " " + DeviceId;

    // Offline with no rate limit and no offline-click feedback -> slightly translucent so
    // online devices stand out at a glance.
    public double RowOpacity =>
        (Online || IsRateLimited || _transientState == ConnLiveState.OfflineClicked) ? 1.0 : 0.55;

    // --- Filter visibility ---

    private bool _isFilterVisible = true;
    /// <summary>
    /// When false, RowVisibility collapses the row regardless of its online or rate-limit state.
    /// </summary>
    public bool IsFilterVisible
    {
        get => _isFilterVisible;
        set
        {
            if (_isFilterVisible == value) return;
            _isFilterVisible = value;
            OnChanged();
            OnChanged(nameof(RowVisibility));
        }
    }

    public Visibility RowVisibility => _isFilterVisible ? Visibility.Visible : Visibility.Collapsed;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when no argument is passed, so a bare
    /// OnChanged() in a setter names that setter's property.
    /// </summary>
    private void OnChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

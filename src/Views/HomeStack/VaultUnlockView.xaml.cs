/*
 * Shows one of eight cards for the current VaultUnlockViewModel.State, cross-fading between them
 * when State changes while the view is loaded. The view subscribes to at most one view model,
 * tracked in _subscribedVm, and on Loaded and DataContextChanged it re-subscribes and snaps to the
 * right card without animation. State notifications are queued on the dispatcher and then run
 * TransitionToCurrentState, which fades the new card in above the old one and collapses the old
 * one when its fade-out ends. _transitionVersion is bumped by each transition and by Unloaded, so
 * a fade-out finishing after a newer change leaves the cards alone.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Obdavex.ViewModels.HomeStack;

namespace Obdavex.Views.HomeStack;

public partial class VaultUnlockView : UserControl
{
    private const int TransitionDurationMs = 180;
    private VaultUnlockViewModel? _subscribedVm;
    private FrameworkElement? _activeCard;
    private bool _isViewLoaded;
    /// <summary>
    /// Compared in each fade-out callback; a mismatch means a newer transition or an unload has
    /// happened since.
    /// </summary>
    private int _transitionVersion;

    public VaultUnlockView()
    {
        InitializeComponent();
        Loaded += VaultUnlockView_Loaded;
        Unloaded += VaultUnlockView_Unloaded;
        DataContextChanged += VaultUnlockView_DataContextChanged;
    }

    private VaultUnlockViewModel? Vm => DataContext as VaultUnlockViewModel;

    private void VaultUnlockView_Loaded(object sender, RoutedEventArgs e)
    {
        _isViewLoaded = true;
        SubscribeVm(Vm);
        TransitionToCurrentState(animate: false);
    }

    private void VaultUnlockView_Unloaded(object sender, RoutedEventArgs e)
    {
        _isViewLoaded = false;
        // Bumping the version makes any fade-out still running ignore its completion once the view
        // has left the tree.
        _transitionVersion++;
        UnsubscribeVm(_subscribedVm);
    }

    private void VaultUnlockView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        UnsubscribeVm(e.OldValue as VaultUnlockViewModel);
        SubscribeVm(e.NewValue as VaultUnlockViewModel);
        TransitionToCurrentState(animate: false);
    }

    private void SubscribeVm(VaultUnlockViewModel? vm)
    {
        // Null and the already tracked instance are skipped so the handler is not attached twice;
        // an earlier view model is detached before the new one is tracked.
        if (vm == null || ReferenceEquals(_subscribedVm, vm))
            return;

        UnsubscribeVm(_subscribedVm);
        _subscribedVm = vm;
        vm.PropertyChanged += Vm_PropertyChanged;
    }

    private void UnsubscribeVm(VaultUnlockViewModel? vm)
    {
        if (vm == null)
            return;

        vm.PropertyChanged -= Vm_PropertyChanged;
        // The tracked field is cleared only when it refers to this instance, so detaching an old
        // context does not drop a newer subscription.
        if (ReferenceEquals(_subscribedVm, vm))
            _subscribedVm = null;
    }

    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!string.Equals(e.PropertyName, nameof(VaultUnlockViewModel.State), StringComparison.Ordinal))
            return;

        // The transition is queued on this view's dispatcher at Loaded priority instead of running
        // inside the notification.
        Dispatcher.BeginInvoke(
            new Action(() => TransitionToCurrentState(animate: true)),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void TransitionToCurrentState(bool animate)
    {
        var transitionVersion = ++_transitionVersion;
        // A null view model uses the default DialogState value, mapped through the same switch.
        var targetCard = GetCardForState(Vm?.State ?? default(VaultUnlockViewModel.DialogState));
        if (targetCard == null)
            return;

        // Before load, or when no animation is asked for, the target card is shown alone at once.
        if (!_isViewLoaded || !animate)
        {
            ShowOnly(targetCard);
            return;
        }

        if (ReferenceEquals(_activeCard, targetCard))
        {
            ShowOnly(targetCard);
            return;
        }

        var previousCard = _activeCard;
        _activeCard = targetCard;

        // Every card other than the incoming and outgoing one is stopped and collapsed at once, so
        // at most two cards take part in a cross-fade.
        foreach (var card in GetAllCards())
        {
            if (ReferenceEquals(card, targetCard) || ReferenceEquals(card, previousCard))
                continue;

            card.BeginAnimation(OpacityProperty, null);
            card.Visibility = Visibility.Collapsed;
            card.IsHitTestVisible = false;
        }

        EnsureCardVisible(targetCard);
        // The incoming card starts transparent at ZIndex 1 and fades to full over the outgoing
        // card; its hit testing is already on, so it takes clicks during the fade.
        targetCard.Opacity = 0;
        Panel.SetZIndex(targetCard, 1);
        BeginOpacityAnimation(targetCard, to: 1);

        if (previousCard == null)
            return;

        // The outgoing card fades from its current opacity to 0 below the incoming card and stays
        // hit-testable until the fade ends.
        previousCard.BeginAnimation(OpacityProperty, null);
        Panel.SetZIndex(previousCard, 0);
        BeginOpacityAnimation(previousCard, to: 0, completed: () =>
        {
            // Example: going from MasterPassword to Loading and back within 180 ms bumps the
            // version again and makes MasterPassword active, so a late callback from the first
            // fade-out leaves it visible.
            if (transitionVersion != _transitionVersion || ReferenceEquals(_activeCard, previousCard))
                return;

            previousCard.Visibility = Visibility.Collapsed;
            previousCard.IsHitTestVisible = false;
        });
    }

    private void ShowOnly(FrameworkElement targetCard)
    {
        foreach (var card in GetAllCards())
        {
            if (ReferenceEquals(card, targetCard))
            {
                // The animation is cleared first because a finished animation holds its end value
                // by default and would override the Opacity set below.
                card.BeginAnimation(OpacityProperty, null);
                card.Visibility = Visibility.Visible;
                card.IsHitTestVisible = true;
                card.Opacity = 1;
                Panel.SetZIndex(card, 1);
                _activeCard = card;
            }
            else
            {
                card.BeginAnimation(OpacityProperty, null);
                card.Visibility = Visibility.Collapsed;
                card.IsHitTestVisible = false;
                card.Opacity = 0;
                Panel.SetZIndex(card, 0);
            }
        }
    }

    private void EnsureCardVisible(FrameworkElement card)
    {
        card.BeginAnimation(OpacityProperty, null);
        card.Visibility = Visibility.Visible;
        card.IsHitTestVisible = true;
        card.Opacity = 1;
    }

    /// <summary>
    /// With no From, the animation starts at the current opacity; SnapshotAndReplace takes over any
    /// running opacity animation from its current value, with a quadratic ease over
    /// TransitionDurationMs.
    /// </summary>
    private void BeginOpacityAnimation(UIElement target, double to, Action? completed = null)
    {
        var animation = new DoubleAnimation
        {
            To = to,
            Duration = TimeSpan.FromMilliseconds(TransitionDurationMs),
            EasingFunction = new QuadraticEase()
        };

        if (completed != null)
        {
            animation.Completed += (_, _) => completed();
        }

        target.BeginAnimation(OpacityProperty, animation, HandoffBehavior.SnapshotAndReplace);
    }

    private FrameworkElement? GetCardForState(VaultUnlockViewModel.DialogState state)
    {
        // Any state not listed here falls back to LoadingCard.
        return state switch
        {
            VaultUnlockViewModel.DialogState.MasterPassword => MasterPasswordCard,
            VaultUnlockViewModel.DialogState.ForgotPassword => ForgotPasswordCard,
            VaultUnlockViewModel.DialogState.Recover => RecoverCard,
            VaultUnlockViewModel.DialogState.NoRecoveryOptions => NoRecoveryOptionsCard,
            VaultUnlockViewModel.DialogState.OnboardingWelcome => OnboardingWelcomeCard,
            VaultUnlockViewModel.DialogState.OnboardingTemplates => OnboardingTemplatesCard,
            VaultUnlockViewModel.DialogState.SetNew => SetNewCard,
            _ => LoadingCard
        };
    }

    /// <summary>
    /// Lists each card GetCardForState can return, so ShowOnly and the cross-fade reach every card.
    /// </summary>
    private FrameworkElement?[] GetAllCards()
    {
        return new FrameworkElement?[]
        {
            LoadingCard,
            MasterPasswordCard,
            ForgotPasswordCard,
            NoRecoveryOptionsCard,
            RecoverCard,
            OnboardingWelcomeCard,
            OnboardingTemplatesCard,
            SetNewCard,
        };
    }
}

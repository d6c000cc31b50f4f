/*
 * Builds the main window's modal About, license-key and App Store upgrade dialogs in code and
 * applies what they produce to the window's licensing state. Each dialog is put together as a
 * control tree, given the app icon and platform background, and shown with ShowDialog over this
 * window, so the caller's await finishes only after it closes. A successful key activation, a
 * restored or bought App Store entitlement, and an active entitlement found by the refresh all
 * unlock the same way: a trial evaluation with a paid license, then ApplyLicenseState(true), and
 * in most cases DisplayHome. Two helpers at the end turn activation and store results into text
 * for the user.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TormeRa.Licensing;

namespace ValsaTec;

public partial class MainWindow : Window
{
    private async Task ShowAboutDialog()
    {
        // Trial and Registered have their own texts, and any other mode shows the free-version
        // text.
        string modeText = _trialEvaluation.Mode switch
        {
            ApplicationMode.Trial => L("AboutTrialVersion"),
            ApplicationMode.Registered => L("AboutRegisteredVersion"),
            _ => L("AboutFreeVersion")
        };

        var dialog = new Window
        {
            Title = L("AvaloniaAboutMenu").Replace("_", "").Replace("...", ""),
            Width = 300,
            Height = 265,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = DialogBackgroundBrush()
        };
        AppIcon.ApplyTo(dialog);
        ApplyPlatformDialogBackground(dialog);
        var content = new StackPanel
        {
            Margin = new Thickness(18, 24, 18, 16),
            Spacing = 7,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        content.Children.Add(new Avalonia.Controls.Image
        {
            Source = LoadAppIconBitmap(),
            Width = 64,
            Height = 64,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4)
        });
        content.Children.Add(new TextBlock
        {
            Text = "TormeRa",
            FontSize = 17,
            FontWeight = FontWeight.SemiBold,
            Foreground = DialogPrimaryTextBrush(),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        content.Children.Add(new TextBlock
        {
            Text = L("AvaloniaVersionFormat", Constants.DisplayVersion),
            FontSize = 12,
            Foreground = DialogSecondaryTextBrush(),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        content.Children.Add(new TextBlock
        {
            Text = modeText,
            FontSize = 12,
            Foreground = DialogSecondaryTextBrush(),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 4)
        });
        content.Children.Add(new TextBlock
        {
            Text = "Copyright © 2008-2026 Example Vendor Inc.",
            FontSize = 12,
            Foreground = DialogSecondaryTextBrush(),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        content.Children.Add(new TextBlock
        {
            Text = "All rights reserved.",
            FontSize = 12,
            Foreground = DialogSecondaryTextBrush(),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        // Only reseller builds add a distributor line, and clicking it opens the reseller purchase
        // address.
        if (Constants.IsResellerBuild)
        {
            var distributorLink = new TextBlock
            {
                Text = "分销商：" + Constants.DistributorName,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(0x10, 0x5B, 0xB9)),
                TextDecorations = TextDecorations.Underline,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            distributorLink.PointerPressed += (_, e) =>
            {
                OpenFileWithProcess(Constants.ResellerPurchaseUrl);
                // Marking the press handled stops it from bubbling to the parent panel and window.
                e.Handled = true;
            };
            content.Children.Add(distributorLink);
        }
        dialog.Content = content;

        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Shows the license-key dialog. When a key is already active, it shows that key read-only with
    /// a single OK button. Otherwise the user can type a key and activate it.
    /// </summary>
    private async Task ShowLicenseDialog()
    {
        // This constant is true, so the icon-beside-form layout and the narrower 280-pixel entry
        // width are used.
        const bool useAvaloniaLicenseLayout = true;
        double entryWidth = useAvaloniaLicenseLayout ? 280 : 390;

        // A value of 1 in appLicense means a paid license is in effect, and this decides the intro
        // text, the read-only state and which buttons appear.
        bool licensed = appLicense == 1;
        var licenseBox = new TextBox
        {
            Watermark = L("AvaloniaLicenseKeyPlaceholder"),
            Width = entryWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
            Text = _storedLicense?.LicenseKey ?? "",
            IsReadOnly = licensed
        };
        var intro = new TextBlock
        {
            Text = licensed ? L("AvaloniaYourLicenseKeyIs") : L("AvaloniaEnterLicenseKey"),
            FontSize = 13,
            Foreground = DialogPrimaryTextBrush()
        };
        var licenseStatus = new TextBlock
        {
            Width = entryWidth,
            IsVisible = false,
            Foreground = DialogSecondaryTextBrush(),
            TextWrapping = TextWrapping.Wrap
        };
        var activateButton = CreateDialogButton(L("AvaloniaActivate"), 100);
        var okButton = CreateDialogButton(L("AvaloniaOk"), 90);
        var cancelButton = CreateDialogButton(L("AvaloniaCancel"), 90);
        activateButton.IsDefault = true;
        // Both buttons are marked default, but only one of them is ever placed in the panel below,
        // so Enter triggers Activate before licensing and OK after.
        okButton.IsDefault = true;
        cancelButton.IsCancel = true;

        var dialog = new Window
        {
            Title = L("AvaloniaLicenseTitle"),
            Width = useAvaloniaLicenseLayout ? 440 : 470,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        AppIcon.ApplyTo(dialog);
        ApplyPlatformDialogBackground(dialog);

        activateButton.Click += async (_, _) =>
        {
            // A null or blank entry shows a prompt under the box and sends no request.
            var licenseKey = licenseBox.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                licenseStatus.Text = L("AvaloniaLicenseEnterKey");
                licenseStatus.IsVisible = true;
                return;
            }

            // The button is disabled while the request runs so that repeat clicks cannot start a
            // second activation, and the finally block turns it back on.
            activateButton.IsEnabled = false;
            licenseStatus.Text = L("AvaloniaLicenseActivating");
            licenseStatus.IsVisible = true;
            try
            {
                // The activation and storage call runs on a thread-pool thread so the dialog stays
                // responsive, and the await returns to the UI thread before the controls below are
                // touched.
                var result = await Task.Run(() => _licenseService.ActivateAndStore(
                    licenseKey,
                    GetLicenseActivationUrl(),
                    GetLicenseActivationOs(),
                    "7.5"));

                if (result.IsSuccess)
                {
                    // The stored license is reloaded from the service so that later dialogs show
                    // the key that was just saved.
                    _storedLicense = _licenseService.LoadStoredLicense();
                    _trialEvaluation = new DisabledTrialEvaluator().Evaluate(hasValidPaidLicense: true);
                    ApplyLicenseState(true);
                    if (!string.IsNullOrWhiteSpace(result.DiagnosticMessage))
                    {
                        LogToFile($"License activation diagnostic: {result.Status} - {result.DiagnosticMessage}");
                    }
                    DisplayHome();
                    // The dialog closes before the success message is awaited, so the message
                    // appears over the main window and not over the license form.
                    dialog.Close();
                    await ShowMessage(L("LicenseActivationSuccessMessage"), L("LicenseActivationSuccessTitle"));
                }
                else
                {
                    // When activation fails the dialog stays open, and the mapped message, plus
                    // any diagnostic text, is shown in the status line.
                    var activationMessage = GetLicenseActivationMessage(result.Status);
                    if (!string.IsNullOrWhiteSpace(result.DiagnosticMessage))
                    {
                        // A diagnostic text is added to the shown message and also written to the
                        // log, just as on success.
                        activationMessage = L("AvaloniaLicenseDiagnosticFormat", activationMessage, result.DiagnosticMessage);
                        LogToFile($"License activation diagnostic: {result.Status} - {result.DiagnosticMessage}");
                    }
                    licenseStatus.Text = activationMessage;
                    licenseStatus.IsVisible = true;
                }
            }
            finally
            {
                activateButton.IsEnabled = true;
            }
        };
        okButton.Click += (_, _) => dialog.Close();
        cancelButton.Click += (_, _) => dialog.Close();

        // A licensed user gets only OK, while an unlicensed user gets Cancel and Activate.
        var buttonPanel = licensed
            ? CreateDialogButtonPanel(okButton)
            : CreateDialogButtonPanel(cancelButton, activateButton);
        var buttonRow = new Grid
        {
            Width = entryWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0)
        };
        buttonRow.Children.Add(buttonPanel);

        var inner = new StackPanel
        {
            Width = entryWidth,
            Spacing = 10
        };
        inner.Children.Add(new TextBlock
        {
            Text = L("AvaloniaLicenseHeader"),
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            Foreground = DialogPrimaryTextBrush(),
            Margin = new Thickness(0, 0, 0, 8)
        });
        inner.Children.Add(intro);
        inner.Children.Add(licenseBox);
        inner.Children.Add(licenseStatus);
        inner.Children.Add(buttonRow);

        if (useAvaloniaLicenseLayout)
        {
            var content = new StackPanel
            {
                Margin = new Thickness(26),
                Orientation = Orientation.Horizontal,
                Spacing = 20
            };
            content.Children.Add(new Avalonia.Controls.Image
            {
                Source = LoadAppIconBitmap(),
                Width = 76,
                Height = 76,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Top
            });
            content.Children.Add(inner);
            dialog.Content = content;
        }
        else
        {
            inner.Margin = new Thickness(26);
            dialog.Content = inner;
        }

        // When no key is active, focus goes to the key box once the dialog opens, and any text
        // already in it is selected so that typing replaces it.
        if (!licensed)
        {
            // The focus call is posted at Input priority instead of being run at once, so it runs
            // after the Opened handler has returned.
            dialog.Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                licenseBox.Focus();
                licenseBox.SelectAll();
            }, Avalonia.Threading.DispatcherPriority.Input);
        }

        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Store builds use the store's upgrade link, and all other builds use the localized "/buy-now"
    /// page address wrapped by the link helper.
    /// </summary>
    private static string GetUpgradeToProHref()
    {
        return AppStoreDistribution.IsEnabled
            ? AppStoreDistribution.UpgradeToProHref
            : TormeRaLink.Open(TormeRa.Core.Localization.SharedLocalizationManager.GetTormeRaUrl("/buy-now"));
    }

    /// <summary>
    /// Asks the Mac App Store whether the Pro product is owned and unlocks the app if it is.
    /// Outside store builds it does nothing.
    /// </summary>
    private async Task RefreshAppStoreProEntitlementAsync(bool showErrors, bool refreshHome)
    {
        if (!AppStoreDistribution.IsEnabled)
        {
            return;
        }

        var result = await MacAppStorePurchaseService.GetEntitlementAsync("org.tormera.TormeRa.MacAppStore.pro");
        // The result is handled on the UI thread because it updates licensing state and may redraw
        // the home view or show a message.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
        {
            if (result.IsActive)
            {
                _trialEvaluation = new DisabledTrialEvaluator().Evaluate(hasValidPaidLicense: true);
                ApplyLicenseState(true);
                if (refreshHome)
                {
                    DisplayHome();
                }
            }
            else if (showErrors && (result.IsError || result.IsUnavailable))
            {
                await ShowMessage(
                    string.IsNullOrWhiteSpace(result.Message)
                        ? "The App Store purchase status could not be checked."
                        : result.Message,
                    "TormeRa Pro");
            }
        });
    }

    /// <summary>
    /// Offers Restore Purchases and Upgrade to Pro in store builds. If Pro is already active, it
    /// only shows a message and opens no dialog.
    /// </summary>
    private async Task ShowAppStoreUpgradeDialogAsync()
    {
        if (!AppStoreDistribution.IsEnabled)
        {
            return;
        }

        if (appLicense == 1)
        {
            await ShowMessage("TormeRa Pro is active for this App Store account.", "TormeRa Pro");
            return;
        }

        var statusText = new TextBlock
        {
            Text = "Unlock unlimited search results with TormeRa Pro. Purchases are handled securely by the Mac App Store.",
            Width = 390,
            TextWrapping = TextWrapping.Wrap,
            Foreground = DialogSecondaryTextBrush(),
            Margin = new Thickness(0, 0, 0, 16)
        };
        var cancelButton = CreateDialogButton(L("AvaloniaCancel"), 90);
        var restoreButton = CreateDialogButton("Restore Purchases", 140);
        var upgradeButton = CreateDialogButton("Upgrade to Pro", 120);
        cancelButton.IsCancel = true;
        upgradeButton.IsDefault = true;

        var dialog = new Window
        {
            Title = "TormeRa Pro",
            Width = 450,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Children =
                {
                    new TextBlock
                    {
                        Text = "TormeRa Pro",
                        FontSize = 20,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = DialogPrimaryTextBrush(),
                        Margin = new Thickness(0, 0, 0, 8)
                    },
                    statusText,
                    CreateDialogButtonPanel(cancelButton, restoreButton, upgradeButton)
                }
            }
        };
        AppIcon.ApplyTo(dialog);
        ApplyPlatformDialogBackground(dialog);

        cancelButton.Click += (_, _) => dialog.Close();
        // Restore first refreshes the store's purchase records, then checks the entitlement, so
        // the result reflects the product's current ownership.
        restoreButton.Click += async (_, _) => await RunAppStoreProOperationAsync(
            statusText,
            new[] { cancelButton, restoreButton, upgradeButton },
            "Checking your App Store purchases...",
            async () =>
            {
                var restoreResult = await MacAppStorePurchaseService.RestoreAsync();
                if (restoreResult.IsError || restoreResult.IsUnavailable)
                {
                    // A failed or unavailable restore is returned as it is, so its message is
                    // shown instead of a plain "not active" result.
                    return restoreResult;
                }

                return await MacAppStorePurchaseService.GetEntitlementAsync("org.tormera.TormeRa.MacAppStore.pro");
            },
            dialog);
        upgradeButton.Click += async (_, _) => await RunAppStoreProOperationAsync(
            statusText,
            new[] { cancelButton, restoreButton, upgradeButton },
            "Opening the Mac App Store purchase sheet...",
            () => MacAppStorePurchaseService.PurchaseAsync("org.tormera.TormeRa.MacAppStore.pro"),
            dialog);

        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Runs one App Store operation for the upgrade dialog, with every dialog button disabled while
    /// it runs, and turns its result into either an unlock or status text.
    /// </summary>
    private async Task RunAppStoreProOperationAsync(
        TextBlock statusText,
        IEnumerable<Button> buttons,
        string progressMessage,
        Func<Task<MacAppStorePurchaseResult>> operation,
        Window dialog)
    {
        // The buttons are disabled before the first await so that a second click cannot start
        // another operation, and the finally block enables them again even if the operation
        // throws.
        foreach (var button in buttons)
        {
            button.IsEnabled = false;
        }

        statusText.Text = progressMessage;
        try
        {
            var result = await operation();
            // The checks run in this order, so a result that is active wins over pending or
            // unavailable flags, and anything that is none of these three shows the result's
            // message or a "not active" fallback.
            if (result.IsActive)
            {
                _trialEvaluation = new DisabledTrialEvaluator().Evaluate(hasValidPaidLicense: true);
                ApplyLicenseState(true);
                DisplayHome();
                // The dialog is closed before the thank-you message is awaited, so that message
                // appears over the main window.
                dialog.Close();
                await ShowMessage("TormeRa Pro is active. Thank you!", "TormeRa Pro");
            }
            else if (result.IsPending)
            {
                statusText.Text = string.IsNullOrWhiteSpace(result.Message)
                    ? "The purchase is pending approval. TormeRa Pro will be unlocked when Apple completes the transaction."
                    : result.Message;
            }
            else if (result.IsUnavailable)
            {
                statusText.Text = "The App Store product is not available in this build yet. This is expected before the In-App Purchase is approved in App Store Connect.";
            }
            else
            {
                statusText.Text = string.IsNullOrWhiteSpace(result.Message)
                    ? "TormeRa Pro is not active for this App Store account."
                    : result.Message;
            }
        }
        finally
        {
            foreach (var button in buttons)
            {
                button.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Turns a failed activation status into localized text. Each device-limit status passes its
    /// own limit into the same format string, so UsedOnTwentyDevices becomes LicenseKeyUsedMessage
    /// with 20.
    /// </summary>
    private static string GetLicenseActivationMessage(LicenseActivationStatus status)
    {
        return status switch
        {
            LicenseActivationStatus.NoInternet => L("LicenseNoInternetMessage"),
            LicenseActivationStatus.UsedOnThreeDevices => L("LicenseKeyUsedMessage", 3),
            LicenseActivationStatus.UsedOnTwentyDevices => L("LicenseKeyUsedMessage", 20),
            LicenseActivationStatus.UsedOnOneHundredFiftyDevices => L("LicenseKeyUsedMessage", 150),
            LicenseActivationStatus.UsedOnThreeThousandDevices => L("LicenseKeyUsedMessage", 3000),
            LicenseActivationStatus.InvalidResponse => L("AvaloniaLicenseInvalidResponse"),
            _ => L("LicenseKeyInvalidMessage")
        };
    }
}

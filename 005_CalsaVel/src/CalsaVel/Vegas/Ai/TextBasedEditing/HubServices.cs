/*
 * Decides whether the text-based editing feature may run by making sure the user is logged in to
 * the hub and, unless a preference forces it on, that the account's limitations allow it.
 * HubAccessAllowed drives the flow: RequireHubLoginAsync opens the login dialog through
 * VerifyHubLogin only when needed, then IsFeatureEnabledAsync queries the SDK. Login and message
 * boxes go through RunOnUIThread, which uses the WPF dispatcher when one exists. The vegas
 * property is set only after both checks pass, and ShowVegasMessageBox hands that stored instance
 * to every dialog it opens.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers;
using CalsaVel.Vegas.ObroRel;
using CalsaVel.Vegas.VegasUtilities;
using Belrinor.Hub.Sdk.Api.InterfaceTypes;
using Belrinor.Hub.Sdk;
using SdkInterface = Belrinor.Hub.Sdk.SdkInterface;

namespace CalsaVel.Vegas.Ai.TextBasedEditing
{
    public class HubServices
    {
        public Vegas vegas { get; set; }
        /// <summary>
        /// Returns false with no message when login fails, because RequireHubLoginAsync asks
        /// VerifyHubLogin not to show one.
        /// </summary>
        public async Task<bool> HubAccessAllowed(Vegas vegas)
        {
            var loggedIn = await RequireHubLoginAsync();
            if (!loggedIn)
            {
                return false;
            }

            // When the preference is set, the limitation query is skipped and only login is
            // required.
            if (!vegas.GetPreference(TPreferenceBOOLType.ForceTextBasedEditing))
            {
                var enabled = await IsFeatureEnabledAsync();
                if (!enabled)
                {
                    // ShowErrorMessage does not wait for the box to close, so false is returned
                    // without waiting for the user.
                    this.ShowErrorMessage(
                        Vegas.LRZ("Text2Speech.Message.Requires365License.Description"),
                        Vegas.LRZ("Text2Speech.Message.Note.Title")
                    );
                    return false;
                }
            }

            this.vegas = vegas;

            return true;
        }

        public async Task<bool> IsFeatureEnabledAsync()
        {
            if (!IsHubLoggedIn)
                return false;

            try
            {
                Limitation limitations = await SdkInterface.MxHubUser.Instance.GetLimitations();
                // A null limitations object makes the lifted comparison false; otherwise MaxSecond
                // 0 gives false and 30 gives true.
                return limitations?.STT.MaxSecond > 0;
            }
            catch (Exception ex)
            {
                var message = "TBE: Exception in IsFeatureEnabledAsync(): GetLimitations() " + ex.Message;
                // Any SDK failure is logged (when a logger exists) and treated as the feature
                // being off.
                Arrangers.Arrangers.Logger?.Error(message);
                return false;
            }
        }

        public async Task<bool> RequireHubLoginAsync()
        {
            if (!IsHubLoggedIn)
                await VerifyHubLogin(showErrorOnCancel: false);
            // The state is read again after the dialog, so the result reflects what the user did
            // there.
            return IsHubLoggedIn;
        }

        public bool IsHubLoggedIn => HubLoginState.Instance.IsLoggedIn();

        private async Task RunOnUIThread(Action action)
        {
            // With no WPF application or dispatcher, the action runs at once on the calling
            // thread.
            if (Application.Current != null && Application.Current.Dispatcher != null)
            {
                await Application.Current.Dispatcher.InvokeAsync(action);
            }
            else
            {
                action();
            }
        }

        public async Task VerifyHubLogin(bool showErrorOnCancel = true)
        {
            await RunOnUIThread(() =>
            {
                InternalVerifyHubLogin(showErrorOnCancel);
            });
        }

        private void InternalVerifyHubLogin(bool showErrorOnCancel)
        {
            HubLoginState.Instance.SetAuthenticationProvider();
            // The || short-circuits, so the login dialog opens only when the user is not already
            // logged in.
            bool isLoggedIn = IsHubLoggedIn || HubLoginState.Instance.ShowLoginDialogWithNotify();
            if (!isLoggedIn && showErrorOnCancel)
            {
                var errorMsg = "TBE: login cancelled or failed";
                this.ShowErrorMessage(
                    Vegas.LRZ("Text2Speech.ErrLogin"),
#pragma warning disable S1075
                    "VEGAS Hub Login"
#pragma warning restore S1075
                );
                // Thrown only after the error box has been queued, and only when the caller asked
                // for errors on cancel.
                throw new Exception(errorMsg);
            }
        }

        /// <summary>
        /// Argument order differs from ShowVegasMessageBox (message first here), and the returned
        /// task is discarded.
        /// </summary>
        public void ShowErrorMessage(string message, string title)
        {
            var task = RunOnUIThread(() =>
            {
                this.ShowVegasMessageBox(title, message, showCancel: false, yesOrNo: false);
            });
        }

        public bool ShowVegasMessageBox(string title, string description, bool showCancel = false, bool yesOrNo = false)
        {
            var dlg = new InformationDialog(vegas, false, showCancel, yesOrNo, false, false, "", "", false)
            {
                m_dlgArgs = { WasCancelled = false, Title = title, Description = description }
            };

            dlg.SetupDialogStrings();

            dlg.ShowDialog();

            // WasCancelled is reset to false before showing, so the result is true unless the
            // dialog marks it cancelled.
            return !dlg.m_dlgArgs.WasCancelled;
        }
    }
}

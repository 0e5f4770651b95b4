/*
 * Runs the options dialog: music and sound volume, chat mute, language choice, account login or
 * registration, starting a new account, and buttons that open outside web pages. Only the first
 * instance is kept. Awake claims the static slot and sets icons and localized labels. OpenMenu
 * refreshes the panel from user data and PlayerPrefs, or destroys any later copy. The main panel
 * swaps with a language sub-panel or with a login/register sub-panel that both modes share. A
 * language choice stays pending until ConfirmOptions applies it. A new account, a successful login
 * and a language change all clear cached version numbers and temp files, then reload LoadingScene.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using System;

namespace PixelStarships
{
    public class OptionsMenuPanel : DialogPanel
    {
        /// <summary>
        /// Static, so all instances share it. The first instance to run Awake stores its GameObject
        /// here. Later instances skip setup in Awake and destroy themselves the next time OpenMenu
        /// runs.
        /// </summary>
        static GameObject singletonObject = null;

        public GameObject optionsMenuMainPanel;
        public GameObject optionsMenuLanguagePanel;
        public Slider optionsMenuMusicSlider;
        public Text optionsMenuMusicText;
        public GameObject optionsMenuMusicBarFrame;
        public GameObject optionsMenuMusicBar;
        public GameObject optionsMenuMusicHandle;
        public Slider optionsMenuSoundSlider;
        public Text optionsMenuSoundText;
        public GameObject optionsMenuSoundBarFrame;
        public GameObject optionsMenuSoundBar;
        public GameObject optionsMenuSoundHandle;
        public GameObject optionsMenuLoginButton;
        public Text optionsMenuLoginText;
        public GameObject optionsMenuRegisterNewAccountButton;
        public Text optionsMenuRegisterNewAccountText;
        public GameObject optionsMenuBroadcastButton;
        public GameObject optionsMenuBroadcastIcon;
        public Text optionsMenuBroadcastText;
        public GameObject optionsMenuLanguageButton;
        public Text optionsMenuLanguageText;
        public GameObject optionsMenuChatMuteButton;
        public Text optionsMenuChatMuteText;
        public GameObject optionsMenuConfirmButton;
        public Text optionsMenuConfirmText;
        public GameObject optionsMenuContactUsButton;

        public Text optionsMenuEULAText;
        public Text optionsMenuCreditsText;
        public Text optionsMenuPrivacyText;
        public Text optionsMenuHowToPlayText;

        public GameObject optionsRegisterLoginMenuPanel;
        public Text optionsRegisterLoginMenuTitleText;
        public GameObject optionsRegisterLoginMenuEmailTextField;
        public GameObject optionsRegisterLoginMenuPasswordTextField;
        public GameObject optionsRegisterLoginMenuConfirmButton;
        public Text optionsRegisterLoginMenuConfirmText;
        public Text optionsRegisterLoginMenuCancelText;
        public GameObject optionsRegisterLoginMenuCancelButton;
        public Text optionsRegisterLoginMenuEmailPlaceholderText;
        public Text optionsRegisterLoginMenuPasswordPlaceholderText;
        public Text optionsRegisterLoginMenuEmailErrorText;
        public Text optionsRegisterLoginMenuPasswordErrorText;

        /// <summary>
        /// Pending language display name. OpenMenu fills it from the user's stored key,
        /// ChangeLocalizationLanguage replaces it, and ConfirmOptions converts it back to a key to
        /// decide whether anything changed.
        /// </summary>
        string changedLanguage = "English";
        Sprite broadcastStartSprite;
        Sprite broadcastStopSprite;
        /// <summary>
        /// True when the shared login/register panel is in login mode and false in register mode.
        /// ConfirmLoginRegister reads it to pick which account call to make.
        /// </summary>
        bool loginMenuOpen = false;
        /// <summary>
        /// Mirrors the "ChatMuted" PlayerPrefs int: 0 means unmuted and any other value means
        /// muted.
        /// </summary>
        bool chatMuted = false;

        protected override void Awake()
        {
            // A duplicate instance skips everything here, base.Awake included, so its sprites and
            // labels are never set up.
            if (singletonObject == null)
            {
                singletonObject = gameObject;

                base.Awake();

                // The broadcast icon starts with the start sprite; both sprites come from
                // SpriteManager by key.
                broadcastStartSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("Rec_Icon_SettingMenu");
                broadcastStopSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("RecStop_Icon_SettingMenu");
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(optionsMenuBroadcastIcon, broadcastStartSprite);

                optionsMenuLoginText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Login As");
                optionsMenuBroadcastText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Broadcast");
                // Placeholder label only. OpenMenu overwrites it with the user's actual language
                // each time the menu opens.
                optionsMenuLanguageText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("English");
                optionsMenuChatMuteText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Chat") + ": " + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Unmuted");
                optionsMenuConfirmText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Ok");
                optionsRegisterLoginMenuCancelText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Cancel");
                optionsRegisterLoginMenuEmailPlaceholderText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Email");
                optionsRegisterLoginMenuPasswordPlaceholderText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Password");
            }
        }

        public override void OpenMenu()
        {
            base.OpenMenu();

            // Duplicates are removed here rather than in Awake, so base.OpenMenu has already run
            // for them before Destroy.
            if (OptionsMenuPanel.singletonObject == this.gameObject)
            {
                // If the user's LanguageKey is the empty string, the LocalizationManager's current
                // server language is used instead. The key is then turned into a language name,
                // which also resets any unconfirmed choice from an earlier visit.
                changedLanguage = SingletonManager<LocalizationManager>.Instance.ConvertServerLanguageKeyToLanguageName(SingletonManager<UserManager>.Instance.user.LanguageKey != string.Empty ? SingletonManager<UserManager>.Instance.user.LanguageKey : SingletonManager<LocalizationManager>.Instance.CurrentServerLanguage);

                // With no stored value both sliders default to 1.0, i.e. full volume on first
                // open.
                optionsMenuMusicSlider.value = PlayerPrefs.GetFloat("MusicVolume", 1.0f);
                optionsMenuSoundSlider.value = PlayerPrefs.GetFloat("SoundVolume", 1.0f);

                // Any stored value other than 0 counts as muted, and the label is rebuilt from
                // that state.
                chatMuted = PlayerPrefs.GetInt("ChatMuted", 0) == 0 ? false : true;
                optionsMenuChatMuteText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Chat") + ": " + SingletonManager<LocalizationManager>.Instance.GetLocalizedText(chatMuted ? "Muted" : "Unmuted");

                // An empty or whitespace-only email is treated as no registered account, so the
                // button offers "Register". Otherwise it offers "New Account".
                // RegisterNewAccountClicked repeats this test, so the two must stay in step.
                if (string.IsNullOrEmpty(SingletonManager<UserManager>.Instance.user.Email) || SingletonManager<UserManager>.Instance.user.Email.Trim() == string.Empty)
                {
                    optionsMenuRegisterNewAccountText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Register");
                }
                else
                {
                    optionsMenuRegisterNewAccountText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("New Account");
                }

                optionsMenuLanguageText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(changedLanguage);

                // Every reopen shows the main panel and hides the login/register panel.
                // CloseLoginRegisterMenu and AccountRegister rely on this to return to the main
                // view.
                this.optionsMenuMainPanel.SetActive(true);
                this.optionsRegisterLoginMenuPanel.SetActive(false);

                // When UserManager.stationLogin is set, the login, register and language buttons
                // are hidden.
                if (UserManager.stationLogin)
                {
                    optionsMenuLoginButton.SetActive(false);
                    optionsMenuRegisterNewAccountButton.SetActive(false);
                    optionsMenuLanguageButton.SetActive(false);
                }
                // ShouldHideEnglish hides the language button and the four info texts.
                // ConfirmOptions also refuses to apply a language change under this flag.
                if (SingletonManager<Configuration>.Instance.ShouldHideEnglish)
                {
                    optionsMenuLanguageButton.SetActive(false);
                    optionsMenuEULAText.gameObject.SetActive(false);
                    optionsMenuCreditsText.gameObject.SetActive(false);
                    optionsMenuPrivacyText.gameObject.SetActive(false);
                    optionsMenuHowToPlayText.gameObject.SetActive(false);
                }
            }
            else
            {
                Destroy(this.gameObject);
            }
        }

        /// <summary>
        /// Music volume is both stored and applied at once to the playing music source.
        /// </summary>
        public void UpdateMusicVolume()
        {
            PlayerPrefs.SetFloat("MusicVolume", optionsMenuMusicSlider.value);
            SingletonManager<SoundManager>.Instance.SetCurrentMusicSourceVolume(optionsMenuMusicSlider.value);
        }

        /// <summary>
        /// Sound volume is only written to PlayerPrefs; nothing in this class applies it to sounds
        /// that are playing.
        /// </summary>
        public void UpdateSoundVolume()
        {
            PlayerPrefs.SetFloat("SoundVolume", optionsMenuSoundSlider.value);
        }

        /// <summary>
        /// Login and register share one panel and differ only in title, confirm label and
        /// loginMenuOpen. Both clear the inputs and error texts so a previous attempt does not show
        /// through.
        /// </summary>
        public void ShowLoginMenu()
        {
            this.optionsMenuMainPanel.SetActive(false);
            this.optionsRegisterLoginMenuPanel.SetActive(true);

            optionsRegisterLoginMenuTitleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Account Login");
            optionsRegisterLoginMenuConfirmText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Login");
            optionsRegisterLoginMenuEmailTextField.GetComponent<InputField>().text = string.Empty;
            optionsRegisterLoginMenuPasswordTextField.GetComponent<InputField>().text = string.Empty;
            optionsRegisterLoginMenuEmailErrorText.text = string.Empty;
            optionsRegisterLoginMenuPasswordErrorText.text = string.Empty;

            loginMenuOpen = true;
        }

        /// <summary>
        /// Uses the same blank-email test as OpenMenu: no account opens the register form, and an
        /// existing account goes to the new-account confirmation.
        /// </summary>
        public void RegisterNewAccountClicked()
        {
            if (string.IsNullOrEmpty(SingletonManager<UserManager>.Instance.user.Email) || SingletonManager<UserManager>.Instance.user.Email.Trim() == string.Empty)
            {
                ShowRegisterMenu();
            }
            else
            {
                CreateNewAccount();
            }
        }

        public void ShowRegisterMenu()
        {
            this.optionsMenuMainPanel.SetActive(false);
            this.optionsRegisterLoginMenuPanel.SetActive(true);

            optionsRegisterLoginMenuTitleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Register New Account");
            optionsRegisterLoginMenuConfirmText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Register");
            optionsRegisterLoginMenuEmailTextField.GetComponent<InputField>().text = string.Empty;
            optionsRegisterLoginMenuPasswordTextField.GetComponent<InputField>().text = string.Empty;
            optionsRegisterLoginMenuEmailErrorText.text = string.Empty;
            optionsRegisterLoginMenuPasswordErrorText.text = string.Empty;

            loginMenuOpen = false;
        }

        /// <summary>
        /// Nothing is reset yet. ConfirmNewAccountCreation runs only if the player accepts the
        /// options dialog shown here.
        /// </summary>
        public void CreateNewAccount()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

            uiManager.ShowOptionsPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("New Account"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Are you sure you want to start a new journey?"), delegate
            {
                this.ConfirmNewAccountCreation();
            }, 4f);
        }

        /// <summary>
        /// Clears tutorial state, asks UserManager for a new account, and drops cached version
        /// numbers and temp files before LoadingScene loads everything fresh.
        /// </summary>
        public void ConfirmNewAccountCreation()
        {
            SingletonManager<TutorialManager>.Instance.resetStates();
            SingletonManager<UserManager>.Instance.NewAccount();
            Singleton<SharedManager>.Instance.ClearPlayerPrefVersionNumbers();
            Singleton<SharedManager>.Instance.DeleteTempFiles();
            uiManager.GoToScene("LoadingScene");
        }

        /// <summary>
        /// Hides the sub-panel, then calls OpenMenu again, which re-reads prefs and user data and
        /// reactivates the main panel.
        /// </summary>
        public void CloseLoginRegisterMenu()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

            this.optionsRegisterLoginMenuPanel.SetActive(false);

            OpenMenu();
        }

        /// <summary>
        /// Both checks always run, so the email and password errors can show together. The password
        /// needs at least 5 characters: 4 fails and 5 passes. Error texts are cleared only when
        /// both checks pass.
        /// </summary>
        public void ConfirmLoginRegister()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

            bool tempSuccess = true;
            if (!TestEmail.IsEmail(optionsRegisterLoginMenuEmailTextField.GetComponent<InputField>().text))
            {
                tempSuccess = false;
                optionsRegisterLoginMenuEmailErrorText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Invalid e-mail address.") + " " + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please try again.");
            }
            if (optionsRegisterLoginMenuPasswordTextField.GetComponent<InputField>().text.Length < 5)
            {
                tempSuccess = false;
                optionsRegisterLoginMenuPasswordErrorText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Invalid password.") + " " + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please try again.");
            }
            if (tempSuccess)
            {
                optionsRegisterLoginMenuEmailErrorText.text = string.Empty;
                optionsRegisterLoginMenuPasswordErrorText.text = string.Empty;

                // The wait panel goes up before the request. AccountLogin and AccountRegister each
                // close it first, on success and on failure.
                uiManager.ShowWaitPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please wait..."));

                // loginMenuOpen, set by ShowLoginMenu or ShowRegisterMenu, decides whether the
                // typed credentials go to login or to registration.
                if (loginMenuOpen)
                {
                    SimpleManager.DownloadDelegate successMethod = delegate (string url, string message, bool success, Action fail)
                    {
                        AccountLogin(url, message, success, fail);
                    };
                    SingletonManager<UserManager>.Instance.LoginExistingAccount(optionsRegisterLoginMenuEmailTextField.GetComponent<InputField>().text, optionsRegisterLoginMenuPasswordTextField.GetComponent<InputField>().text, successMethod);
                }
                else
                {
                    // Despite its name, this delegate is the only callback given to
                    // RegisterAccount. It forwards every outcome, success included, to
                    // AccountRegister.
                    SimpleManager.DownloadDelegate failMethod = delegate (string url, string message, bool success, Action fail)
                    {
                        AccountRegister(url, message, success, fail);
                    };
                    SingletonManager<UserManager>.Instance.RegisterAccount(optionsRegisterLoginMenuEmailTextField.GetComponent<InputField>().text, optionsRegisterLoginMenuPasswordTextField.GetComponent<InputField>().text, failMethod);
                }
            }
        }

        /// <summary>
        /// Request callback for login. Success resets tutorial state, hides the panel, clears
        /// cached versions and temp files, and reloads LoadingScene. Failure leaves the panel open
        /// and shows the message under the email field.
        /// </summary>
        public void AccountLogin(string url, string message, bool success, Action failAction = null)
        {
            uiManager.CloseWaitPanel();

            if (success)
            {
                SingletonManager<TutorialManager>.Instance.resetStates();
                this.optionsRegisterLoginMenuPanel.SetActive(false);
                Singleton<SharedManager>.Instance.ClearPlayerPrefVersionNumbers();
                Singleton<SharedManager>.Instance.DeleteTempFiles();
                uiManager.GoToScene("LoadingScene");
            }
            else
            {
                optionsRegisterLoginMenuEmailErrorText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Login Failed.") + " " + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please try again.");
            }
        }

        /// <summary>
        /// Request callback for registration. Success goes back to the main menu through OpenMenu
        /// and then shows a confirmation popup. Failure shows the message under the email field and
        /// keeps the form open.
        /// </summary>
        public void AccountRegister(string url, string message, bool success, Action failAction = null)
        {
            uiManager.CloseWaitPanel();

            if (success)
            {
                this.optionsRegisterLoginMenuPanel.SetActive(false);

                OpenMenu();

                uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Registration Complete"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Registration success! You can now login to your account in other devices."));
            }
            else
            {
                optionsRegisterLoginMenuEmailErrorText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Registration Failed.") + " " + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please try again.");
            }
        }
        /// <summary>
        /// Each of these four link handlers plays the menu-open sound and hands a fixed address to
        /// Application.OpenURL, which opens it outside the game.
        /// </summary>
        public void ShowEULA()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav");
            Application.OpenURL("http://www.game.example/eula");
        }
        public void ShowCredits()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav");
            Application.OpenURL("http://www.game.example/credits");
        }
        public void ShowPrivacy()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav");
            Application.OpenURL("http://www.game.example/privacypolicy");
        }
        public void ShowHowToPlay()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav");
            Application.OpenURL("http://wiki.game.example/wiki/How_2_Play");
        }

        /// <summary>
        /// Only swaps panels. ChangeLocalizationLanguage swaps back once a language is picked.
        /// </summary>
        public void ShowLanguagePanel()
        {
            this.optionsMenuMainPanel.SetActive(false);
            this.optionsMenuLanguagePanel.SetActive(true);
        }

        /// <summary>
        /// The name is converted to a server key and back again, so the label shows the name the
        /// LocalizationManager gives that key. Nothing is saved or applied until ConfirmOptions.
        /// </summary>
        public void ChangeLocalizationLanguage(string selectedLanguage = "English")
        {
            this.optionsMenuMainPanel.SetActive(true);
            this.optionsMenuLanguagePanel.SetActive(false);

            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

            changedLanguage = selectedLanguage;
            string languageKey = SingletonManager<LocalizationManager>.Instance.ConvertLanguageStringToServerLanguageKey(changedLanguage);
            optionsMenuLanguageText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(SingletonManager<LocalizationManager>.Instance.ConvertServerLanguageKeyToLanguageName(languageKey));
        }

        /// <summary>
        /// Applies the pending language only if its key differs from the user's stored key and
        /// ShouldHideEnglish is off. Both UserManager and LocalizationManager are updated, caches
        /// are cleared and LoadingScene is loaded. CloseMenu runs on both paths, even after the
        /// scene load has begun.
        /// </summary>
        public void ConfirmOptions()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

            string languageKey = SingletonManager<LocalizationManager>.Instance.ConvertLanguageStringToServerLanguageKey(changedLanguage);
            if (languageKey != SingletonManager<UserManager>.Instance.user.LanguageKey && !SingletonManager<Configuration>.Instance.ShouldHideEnglish)
            {
                SingletonManager<UserManager>.Instance.ChangeLanguage(languageKey);
                SingletonManager<LocalizationManager>.Instance.ChangeLanguage(languageKey);
                Singleton<SharedManager>.Instance.ClearPlayerPrefVersionNumbers();
                Singleton<SharedManager>.Instance.DeleteTempFiles();
                uiManager.GoToScene("LoadingScene");
            }

            CloseMenu();
        }

        /// <summary>
        /// Flips the mute flag, relabels the button and stores the new value at once.
        /// PlayerPrefs.Save forces the write to disk, whereas the volume setters only call
        /// SetFloat.
        /// </summary>
        public void ToggleChatMute()
        {
            chatMuted = !chatMuted;
            optionsMenuChatMuteText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Chat") + ": " + SingletonManager<LocalizationManager>.Instance.GetLocalizedText(chatMuted ? "Muted" : "Unmuted");
            PlayerPrefs.SetInt("ChatMuted", chatMuted ? 1 : 0);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Support email is handled entirely by uiManager.UserSendEmail.
        /// </summary>
        public void SendSupportEmail()
        {
            uiManager.UserSendEmail();
        }

        /// <summary>
        /// Static lookup from short language keys to English display names, with three entries.
        /// </summary>
        public static readonly Dictionary<string, string> localizedLanguageText = new Dictionary<string, string>
        {
            {"en", "English"},
            {"zh-Hans", "Chinese(Simp.)"},
            {"zh-Hant", "Chinese(Trad.)"},
        };
    }
}

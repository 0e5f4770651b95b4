/*
 * Shows alliance chat messages as cells in a scrolling list. When the user is not a full member,
 * it swaps the text field and send button for a notice. The first instance stores its GameObject
 * in a static field, and the static handlers UpdateUI and NewMessage reach the tab through it.
 * This lets the events subscribed in Start rebuild or append to the list. ReloadChat and
 * NewMessage both pass each message to CreateCell, which filters it, adds a cell, updates earlier
 * cells on membership changes and scrolls to the bottom.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    public class AllianceChatTab : ChatTab
    {
        #region Singleton

        /// <summary>
        /// Set by the first instance to wake; while it is null, UpdateUI and NewMessage do nothing.
        /// </summary>
        static GameObject singletonObject;

        /// <summary>
        /// Later instances leave the static field pointing at the first instance and skip the base
        /// setup.
        /// </summary>
        protected override void Awake()
        {
            if (singletonObject == null)
            {
                singletonObject = gameObject;
                base.Awake();
            }
        }

        #endregion

        [Header("<|| Alliance ||>")]
        public Text allianceChatNoticeText;

        void Start()
        {
            MessageManager.newMessageDelegate += NewMessage;
            // Leaving an alliance reruns UpdateUI, which shows the notice in place of the chat.
            SingletonManager<AllianceManager>.Instance.leaveAllianceDelegate += UpdateUI;

            UpdateUI();
        }

        void OnDestroy()
        {
            MessageManager.newMessageDelegate -= NewMessage;

            // The manager instance is null-checked before unsubscribing, so teardown does not
            // dereference a missing instance.
            if (SingletonManager<AllianceManager>.Instance != null)
            {
                SingletonManager<AllianceManager>.Instance.leaveAllianceDelegate -= UpdateUI;
            }
        }

        void OnEnable()
        {
            // Called without a notice string, so it only hides the notice and shows the input; any
            // earlier notice text is kept.
            ShowAllianceNotice(false);
        }

        /// <summary>
        /// Static so it can be subscribed as a delegate. Any membership other than None or
        /// Applicant gets the list rebuilt, applicants see a pending notice and everyone else sees
        /// a hint.
        /// </summary>
        public static void UpdateUI()
        {
            if (singletonObject != null)
            {
                AllianceChatTab tab = singletonObject.GetComponent<AllianceChatTab>();
                if (SingletonManager<UserManager>.Instance.user.AllianceMembership != AllianceMembership.None &&
                    SingletonManager<UserManager>.Instance.user.AllianceMembership != AllianceMembership.Applicant)
                {
                    tab.ReloadChat();
                    tab.ShowAllianceNotice(false);
                }
                else
                {
                    if (SingletonManager<UserManager>.Instance.user.AllianceMembership == AllianceMembership.Applicant)
                    {
                        tab.ShowAllianceNotice(true, "Pending Approval...");
                    }
                    else
                    {
                        tab.ShowAllianceNotice(true, "Once you've built an alliance room and joined an alliance you can chat here.");
                    }
                }
            }
        }

        public void ShowAllianceNotice(bool shouldShow, string noticeString = null)
        {
            // Showing a notice clears every existing cell, so no old messages stay behind it.
            if (shouldShow)
            {
                Singleton<SharedManager>.Instance.DestroyAllChildObjects(chatListPrefab.transform);
            }

            allianceChatNoticeText.gameObject.SetActive(shouldShow);
            chatTextFieldPrefab.SetActive(!shouldShow);
            chatSendButtonPrefab.SetActive(!shouldShow);

            // A null or empty string keeps the current notice text.
            if (!string.IsNullOrEmpty(noticeString))
            {
                allianceChatNoticeText.text = noticeString;
            }
        }

        public void ReloadChat()
        {
            Singleton<SharedManager>.Instance.DestroyAllChildObjects(chatListPrefab.transform);

            // Counting from 1 with the test below lets through at most 80 messages, in the order
            // of allianceMessageList; with 100 messages the last 20 get no cell. The count still
            // rises when CreateCell skips a message, such as one from a blocked user.
            int index = 1;

            // Iterates over an array copy of the list rather than the list itself.
            foreach (Message message in SingletonManager<MessageManager>.Instance.allianceMessageList.ToArray())
            {
                if (index <= 80)
                {
                    CreateCell(message);
                    index++;
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Only alliance-type messages are appended; other message types arriving on the shared
        /// delegate are ignored.
        /// </summary>
        public static void NewMessage(Message message)
        {
            if (singletonObject != null && message.MessageType == MessageType.Alliance)
            {
                AllianceChatTab tab = singletonObject.GetComponent<AllianceChatTab>();
                tab.CreateCell(message);
            }
        }

        public void CreateCell(Message thisMessage)
        {
            // If the user is blocked, do not show the message.
            if (SingletonManager<UserManager>.Instance.blockedUsers.IsUserBlocked(thisMessage.UserId))
            {
                return;
            }

            // If the user has an application pending, do not show.
            if (thisMessage.UserId == SingletonManager<UserManager>.Instance.user.Id &&
                thisMessage.ActivityType == ActivityType.Application)
            {
                return;
            }

            // If the user is not a member, do not show the message.
            if (SingletonManager<UserManager>.Instance.user.AllianceMembership == AllianceMembership.None ||
                SingletonManager<UserManager>.Instance.user.AllianceMembership == AllianceMembership.Applicant)
            {
                return;
            }

            // Turns the text field and send button back on, since a cell is about to be shown.
            ShowAllianceNotice(false);

            GameObject newChatCell = Instantiate(chatCellPrefab, chatListPrefab.transform);
            // Resets the scale and local position of the new cell under its parent.
            newChatCell.transform.localScale = Vector3.one;
            newChatCell.transform.localPosition = Vector3.zero;

            AllianceChatCell chatCell = newChatCell.GetComponent<AllianceChatCell>();
            chatCell.messageModel = thisMessage;
            chatCell.shouldShowAllianceDetails = false;
            chatCell.UpdateUI();

            // Runs after the new cell is added; that cell is itself a membership change, so the
            // scan below never matches it.
            CheckForAllianceMembershipChange(thisMessage);

            // Coroutines cannot be started on an inactive object, so the scroll is skipped while
            // the tab is hidden.
            if (isActiveAndEnabled)
            {
                StartCoroutine(ResetToBottom());
            }
        }

        void CheckForAllianceMembershipChange(Message thisMessage)
        {
            // A MembershipChanged message carries the new role as a string argument: Member
            // approves the user's earlier cells and None rejects their pending application.
            if (thisMessage.ActivityType == ActivityType.MembershipChanged)
            {
                if (SingletonManager<AllianceManager>.Instance.MembershipStringToEnum(thisMessage.ActivityArgument) == AllianceMembership.Member)
                {
                    foreach (Transform t in chatListPrefab.transform)
                    {
                        AllianceChatCell chatCell = t.gameObject.GetComponent<AllianceChatCell>();
                        // Application or Joined cells from the same user are marked approved if
                        // their accept button is still visible. If that user is the current one,
                        // the input is turned on again.
                        if (chatCell.messageModel.ActivityType == ActivityType.Application && chatCell.messageModel.UserId == thisMessage.UserId)
                        {
                            if (chatCell.acceptButton.activeSelf)
                            {
                                chatCell.AllianceJoinApproved();
                            }

                            if (thisMessage.UserId == SingletonManager<UserManager>.Instance.user.Id)
                            {
                                chatTextFieldPrefab.SetActive(true);
                                chatSendButtonPrefab.SetActive(true);
                            }
                        }
                        else if (chatCell.messageModel.ActivityType == ActivityType.Joined && chatCell.messageModel.UserId == thisMessage.UserId)
                        {
                            if (chatCell.acceptButton.activeSelf)
                            {
                                chatCell.AllianceJoinApproved();
                            }

                            if (thisMessage.UserId == SingletonManager<UserManager>.Instance.user.Id)
                            {
                                chatTextFieldPrefab.SetActive(true);
                                chatSendButtonPrefab.SetActive(true);
                            }
                        }
                    }
                }
                else if (SingletonManager<AllianceManager>.Instance.MembershipStringToEnum(thisMessage.ActivityArgument) == AllianceMembership.None)
                {
                    foreach (Transform t in chatListPrefab.transform)
                    {
                        AllianceChatCell chatCell = t.gameObject.GetComponent<AllianceChatCell>();
                        // Only application cells whose accept button is still showing are marked
                        // rejected.
                        if (chatCell.messageModel.ActivityType == ActivityType.Application &&
                            chatCell.messageModel.UserId == thisMessage.UserId &&
                            chatCell.acceptButton.activeSelf)
                        {
                            chatCell.AllianceJoinRejected();
                        }
                    }
                }
            }
        }

        IEnumerator ResetToBottom()
        {
            // Waits one frame so the layout includes the new cell before scrolling; 0 is the
            // bottom of the vertical range.
            yield return null;

            GetComponent<ScrollRect>().verticalNormalizedPosition = 0;
        }

        public void SendChatMessage()
        {
            InputField textField = chatTextFieldPrefab.GetComponent<InputField>();
            // Sends only non-empty text, and only when the user has a nonzero AllianceId; the
            // field is cleared after the call.
            if (textField.text != null && textField.text != string.Empty && SingletonManager<UserManager>.Instance.user.AllianceId != 0)
            {
                SingletonManager<MessageManager>.Instance.sendAllianceMessage(textField.text, SingletonManager<UserManager>.Instance.user.AllianceId);
                textField.text = string.Empty;
            }
        }
    }
}

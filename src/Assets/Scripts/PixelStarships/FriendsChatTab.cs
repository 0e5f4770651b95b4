/*
 * Drives the friends side of the chat UI: a scrollable friend list, and beside it the message
 * thread, user-search results or a status panel for the selected entry. The first instance records
 * its GameObject in a static field at Awake. This lets the static handlers that Start subscribes
 * to MessageManager (new message, new friend, friend removed) reach it and add or remove single
 * cells. currentSelectedFriendUserId is the shared selection that click handlers, message routing,
 * sending and deleting all read. ReloadFriendList and ReloadChat rebuild their containers from the
 * lists held by UserManager and MessageManager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace PixelStarships {
    public class FriendsChatTab : ChatTab {
        /// <summary>
        /// GameObject of the first instance to run Awake; the static handlers do nothing while it
        /// is null.
        /// </summary>
        private static GameObject singletonObject;

        [Header("<|| Friend Tab UI ||>")]
        public GameObject chatFriendsGroup;

        public GameObject chatFriendChatGroup;
        public Text chatFriendChatNameText;
        public GameObject chatFriendListPrefab;
        public GameObject chatFriendCellPrefab;
        public GameObject chatFriendSearchCellPrefab;
        public GameObject chatFriendInfoPanel;
        public Text chatFriendInfoPanelText;
        public GameObject chatFriendInfoPanelAcceptButton;
        public GameObject chatFriendInfoPanelRejectButton;
        public GameObject chatFriendDeleteButton;
        public Text chatFriendDeleteButtonText;

        /// <summary>
        /// Selection: 0 for group chat, -1 for the add-friends search view, a friend's user id
        /// otherwise; Start sets it to 0 by opening group chat.
        /// </summary>
        public int? currentSelectedFriendUserId;
        /// <summary>
        /// Set when a drag starts on a friend cell so that the click ending the drag is swallowed
        /// instead of opening a chat; cleared on EndDrag or by that swallowed click.
        /// </summary>
        public bool scrolling;

        /// <summary>
        /// Only the first instance stores itself and runs the base Awake; a later instance leaves
        /// the static field and base setup untouched.
        /// </summary>
        protected override void Awake() {
            if (singletonObject == null) {
                singletonObject = gameObject;
                base.Awake();
            }
        }

        // Use this for initialization
        void Start() {
            // The handlers are static and find the tab through singletonObject; OnDestroy removes
            // the same three subscriptions.
            MessageManager.newMessageDelegate += NewMessage;
            MessageManager.newFriendDelegate += NewFriend;
            MessageManager.removeFriendDelegate += FriendRemoved;

            // Builds the full list, then opens group chat, which sets the selection to 0.
            ReloadFriendList();
            ReloadChat(0, true);
        }

        void OnDestroy() {
            MessageManager.newMessageDelegate -= NewMessage;
            MessageManager.newFriendDelegate -= NewFriend;
            MessageManager.removeFriendDelegate -= FriendRemoved;
        }

        /// <summary>
        /// Ascending by MessageDate, so older messages are instantiated first and sit above newer
        /// ones.
        /// </summary>
        static int SortByDate(Message m1, Message m2) {
            return m1.MessageDate.CompareTo(m2.MessageDate);
        }

        /// <summary>
        /// Arguments are swapped to get descending order; trophies 30, 120, 75 sort to 120, 75, 30.
        /// </summary>
        static int SortByTrophyDescending(Friend f1, Friend f2) {
            return f2.FriendTrophy.CompareTo(f1.FriendTrophy);
        }

        /// <summary>
        /// Works in two modes. Given a friend, it scans the existing cells for a matching
        /// FriendUserId and, at the first match, either destroys that cell or swaps in the new
        /// model and refreshes it, then returns. If nothing matches, it appends a new cell at the
        /// end instead of in trophy order. Given no friend, it clears the container and rebuilds
        /// it: three fixed action cells first, then the friends in trophy order.
        /// </summary>
        public void ReloadFriendList(Friend reloadSingleFriend = null, bool shouldRemoveSingleFriend = false) {
            if (reloadSingleFriend != null) {
                foreach (Transform cell in chatFriendListPrefab.transform) {
                    GameObject cellObject = cell.gameObject;
                    FriendCell friendCell = cellObject.GetComponent<FriendCell>();

                    if (friendCell.friendModel.FriendUserId == reloadSingleFriend.FriendUserId) {
                        if (shouldRemoveSingleFriend) {
                            Destroy(cellObject);
                        } else {
                            friendCell.friendModel = reloadSingleFriend;
                            friendCell.UpdateUI();
                        }
                        return;
                    }
                }
                createFriendCell(reloadSingleFriend);
            } else {
                SharedManager.Instance.DestroyAllChildObjects(chatFriendListPrefab.transform);

                createFriendCell(null, FriendCellType.FacebookInvite);
                createFriendCell(null, FriendCellType.AddFriend);
                createFriendCell(null, FriendCellType.GroupChat);

                //Sort by trophies
                SingletonManager<UserManager>.Instance.userFriends.Sort(SortByTrophyDescending);

                // The sort above reorders UserManager's shared list in place; the loop walks a
                // ToArray snapshot of it.
                foreach (Friend thisFriend in SingletonManager<UserManager>.Instance.userFriends.ToArray()) {
                    // Ignored and abuse-reported entries stay in userFriends but get no cell in a
                    // full rebuild.
                    if (thisFriend.FriendType != FriendType.FriendTypeIgnore && thisFriend.FriendType != FriendType.FriendTypeAbuse) {
                        createFriendCell(thisFriend);
                    }
                }
            }
        }

        /// <summary>
        /// Instantiates one list cell, sets its type and optional model, and wires pointer events.
        /// The click closure captures this call's cellType and friend, so each cell dispatches on
        /// its own values. The invite cell logs in or sends invites, add-friend opens the search
        /// view, group chat selects 0, and a friend cell opens that friend's thread. Drag and
        /// scroll events are passed on to the friend list's ScrollRect through SendMessage, so that
        /// dragging a cell still scrolls the list.
        /// </summary>
        private void createFriendCell(Friend friend = null, FriendCellType cellType = FriendCellType.Friend) {
            GameObject newCell = Instantiate(chatFriendCellPrefab, chatFriendListPrefab.transform);
            // Resets scale and position after parenting so the cell takes its place in the
            // container at unit scale.
            newCell.transform.localScale = Vector3.one;
            newCell.transform.localPosition = Vector3.zero;
            FriendCell thisFriendListCell = newCell.GetComponent<FriendCell>();
            thisFriendListCell.cellType = cellType;
            if (friend != null) {
                thisFriendListCell.friendModel = friend;
            }
            thisFriendListCell.UpdateUI();
            SharedManager.Instance.SetEventTrigger(newCell, EventTriggerType.PointerClick, data => {
                // A click that ends a drag only clears the flag.
                if (!scrolling) {
                    InputField chatInputField = chatTextFieldPrefab.GetComponent<InputField>();
                    // Clears the input whenever the view changes, so text typed in one
                    // conversation or search is not carried into the next.
                    chatInputField.text = string.Empty;

                    if (cellType == FriendCellType.FacebookInvite) {
                        if (SingletonManager<FacebookManager>.Instance.isLoggedIn) {
                            SingletonManager<FacebookManager>.Instance.InviteFriends();
                        } else {
                            SingletonManager<FacebookManager>.Instance.Login();
                        }
                    } else if (cellType == FriendCellType.AddFriend) {
                        reloadChatForFriendSearch();
                    } else if (cellType == FriendCellType.GroupChat) {
                        ReloadChat(0, true);
                    } else {
                        ReloadChat(friend.FriendUserId);
                    }
                } else {
                    scrolling = false;
                }
            });
            SharedManager.Instance.SetEventTrigger(newCell, EventTriggerType.BeginDrag, data => {
                scrolling = true;
                chatFriendsGroup.GetComponent<ScrollRect>().SendMessage("OnBeginDrag", data);
            });
            SharedManager.Instance.SetEventTrigger(newCell, EventTriggerType.Drag, data => { chatFriendsGroup.GetComponent<ScrollRect>().SendMessage("OnDrag", data); });
            SharedManager.Instance.SetEventTrigger(newCell, EventTriggerType.EndDrag, data => {
                chatFriendsGroup.GetComponent<ScrollRect>().SendMessage("OnEndDrag", data);
                scrolling = false;
            });
            SharedManager.Instance.SetEventTrigger(newCell, EventTriggerType.Scroll, data => { chatFriendsGroup.GetComponent<ScrollRect>().SendMessage("OnScroll", data); });
        }

        /// <summary>
        /// Resolves the friend, then sets the header, selection and delete button. It ends in one
        /// of three views: the message thread for group chat or an accepted friend, search results
        /// when isFriendSearch is set, or the info panel for pending, awaiting-approval or other
        /// friend states. The chat list is cleared first in every case.
        /// </summary>
        public void ReloadChat(int friendUserId, bool isGroupChat = false, bool isFriendSearch = false) {
            // FRIEND CHAT TAB (FriendType 0 or 1)
            Friend thisFriend = null;

            // Find friend object
            if (friendUserId > 0) {
                // Only positive ids are looked up; 0 (group) and -1 (search) leave thisFriend
                // null, and the later branches test isGroupChat or isFriendSearch before reading
                // its fields.
                thisFriend = SingletonManager<UserManager>.Instance.userFriends.Find(obj => obj.FriendUserId == friendUserId);
                if (thisFriend != null) {
                    currentSelectedFriendUserId = thisFriend.FriendUserId;
                    chatFriendChatNameText.text = thisFriend.Name;
                    if (thisFriend.FriendType == FriendType.FriendTypeFriend) {
                        chatFriendDeleteButton.SetActive(true);
                    }
                }
            }

            if (isGroupChat) {
                // Group chat overrides anything the id lookup set.
                currentSelectedFriendUserId = 0;
                chatFriendDeleteButton.SetActive(false);
                chatFriendChatNameText.text = "Group Chat";
            }

            SharedManager.Instance.DestroyAllChildObjects(chatListPrefab.transform);

            // Load messages with  current Friend (if valid Friend exists)
            if (!isFriendSearch && (isGroupChat || thisFriend.FriendType == FriendType.FriendTypeFriend || thisFriend.FriendType == FriendType.FriendTypeFacebookFriend)) {
                // Sorts MessageManager's list in place; the next line is a second reference to
                // that same list, not a filtered copy.
                SingletonManager<MessageManager>.Instance.privateMessageList.Sort(SortByDate);
                List<Message> filteredPrivateMessageList = SingletonManager<MessageManager>.Instance.privateMessageList;

                int messageCount = 0;

                // Each matching message is routed through NewMessage, the same path live messages
                // take. That handler drops non-private and blocked-sender messages, and places
                // cells by the selection set above. messageCount counts messages handed over, not
                // cells created.
                foreach (Message thisMessage in filteredPrivateMessageList) {
                    // Hide Unfriend System messages
                    if (thisMessage.ActivityType == ActivityType.Unfriended) {
                        continue;
                    }

                    // Group messages carry ToUserId 0; a direct message matches when the selected
                    // friend is either sender or recipient.
                    if (isGroupChat && thisMessage.ToUserId == 0) {
                        messageCount++;
                        NewMessage(thisMessage);
                    }
                    else if (!isGroupChat && thisMessage.ToUserId != 0 && (thisMessage.UserId == thisFriend.FriendUserId || thisMessage.ToUserId == thisFriend.FriendUserId)) {
                        messageCount++;
                        NewMessage(thisMessage);
                    }
                }

                chatTextFieldPrefab.SetActive(true);
                chatSendButtonPrefab.SetActive(true);
                chatListPrefab.SetActive(true);

                // The "No Messages" panel stays until CreateFriendChatCell hides it on the next
                // message placed in the thread.
                if (messageCount == 0) {
                    chatFriendInfoPanel.SetActive(true);
                    chatFriendInfoPanelAcceptButton.SetActive(false);
                    chatFriendInfoPanelRejectButton.SetActive(false);
                    chatFriendInfoPanelText.text = "No Messages";
                } else {
                    chatFriendInfoPanel.SetActive(false);
                }
            } else {
                if (isFriendSearch) {
                    List<User> filteredUserSearchResults = SingletonManager<UserManager>.Instance.userSearchResults;
                    // Reverse reorders UserManager's userSearchResults in place.
                    filteredUserSearchResults.Reverse();
                    foreach (User thisUser in filteredUserSearchResults.ToArray()) {
                        createFriendSearchChatCell(thisUser);
                    }
                } else {
                    // Invited shows the waiting text and Approval shows accept/reject buttons; any
                    // other non-friend type gets the declined text.
                    if (thisFriend.FriendType == FriendType.FriendTypeInvited) {
                        ShowChatInfoPanel("Pending Approval...");
                    } else if (thisFriend.FriendType == FriendType.FriendTypeApproval) {
                        ShowChatInfoPanel(thisFriend.Name + " has sent you a friend request", true);
                    } else {
                        ShowChatInfoPanel("Friend Request Declined");
                    }
                }
            }
        }

        /// <summary>
        /// Switches to the add-friends view. It clears the thread and hides send, panel and delete,
        /// but keeps the input field visible as a search box. Setting the selection to -1 is what
        /// UserDidInputText checks before searching.
        /// </summary>
        public void reloadChatForFriendSearch() {
            SharedManager.Instance.DestroyAllChildObjects(chatListPrefab.transform);
            chatSendButtonPrefab.SetActive(false);
            chatFriendInfoPanel.SetActive(false);
            chatFriendDeleteButton.SetActive(false);
            chatFriendChatNameText.text = "Add Friends";
            currentSelectedFriendUserId = -1;

            chatTextFieldPrefab.SetActive(true);
            chatSendButtonPrefab.SetActive(false);
            chatListPrefab.SetActive(true);
        }

        /// <summary>
        /// Reads the input field's own text, not inputString. It searches only in the search view
        /// (selection -1) with non-empty text. The callback rebuilds the results through
        /// ReloadChat(-1, false, true) without checking the success flag.
        /// </summary>
        public void UserDidInputText(string inputString) {
            InputField chatInputField = chatTextFieldPrefab.GetComponent<InputField>();
            if (currentSelectedFriendUserId == -1 && currentSelectedFriendUserId != null && chatInputField.text != null && chatInputField.text != string.Empty) {
                SingletonManager<UserManager>.Instance.SearchUsers(chatInputField.text,
                    delegate (string url, string message, bool success, Action failAction) {
                        ReloadChat(-1, false, true);
                    }
                );
            }
        }

        /// <summary>
        /// Hides input, send, list and delete, shows the message, and adds the accept and reject
        /// buttons only when asked.
        /// </summary>
        void ShowChatInfoPanel(string infoPanelMessage, bool showApproveButtons = false) {
            chatFriendInfoPanel.SetActive(true);
            chatFriendInfoPanelAcceptButton.SetActive(false);
            chatFriendInfoPanelRejectButton.SetActive(false);

            chatTextFieldPrefab.SetActive(false);
            chatFriendDeleteButton.SetActive(false);
            chatSendButtonPrefab.SetActive(false);
            chatListPrefab.SetActive(false);

            chatFriendInfoPanelText.text = infoPanelMessage;
            if (showApproveButtons) {
                chatFriendInfoPanelAcceptButton.SetActive(true);
                chatFriendInfoPanelRejectButton.SetActive(true);
            }
        }

        /// <summary>
        /// Static entry point for both live messages and replays from ReloadChat. It drops
        /// non-private and blocked messages and applies unfriend notices. It skips invites meant
        /// for others, places the rest by the current selection, and fetches friends for new
        /// invites from unknown users.
        /// </summary>
        public static void NewMessage(Message thisMessage) {
            if (singletonObject != null) {
                if (thisMessage.MessageType != MessageType.Private || SingletonManager<UserManager>.Instance.blockedUsers.IsUserBlocked(thisMessage.UserId)) {
                    return;
                }

                FriendsChatTab thisChatTab = singletonObject.GetComponent<FriendsChatTab>();

                // Remove the friend on an unfriend activity message since the last login
                if (thisMessage.ActivityType == ActivityType.Unfriended && thisMessage.MessageDate > SingletonManager<UserManager>.Instance.user.LastLoginDate) {
                    Friend thisFriend = SingletonManager<UserManager>.Instance.userFriends.Find(obj => obj.FriendUserId == thisMessage.UserId);
                    if (thisFriend != null) {
                        SingletonManager<UserManager>.Instance.userFriends.Remove(thisFriend);
                        thisChatTab.ReloadFriendList(thisFriend, true);
                    }

                    if (thisMessage.UserId == thisChatTab.currentSelectedFriendUserId) {
                        thisChatTab.ShowChatInfoPanel("Friend Removed");
                    }
                    return;
                }

                // Check to see if the invite activity message is from another user
                if (thisMessage.ActivityType == ActivityType.Invited && thisMessage.ToUserId != SingletonManager<UserManager>.Instance.user.Id) {
                    return;
                }

                // Add all other private messages to the group chat or individual chat tab
                if (thisMessage.ToUserId != 0 && (thisChatTab.currentSelectedFriendUserId == thisMessage.UserId || thisChatTab.currentSelectedFriendUserId == thisMessage.ToUserId)) {
                    thisChatTab.CreateFriendChatCell(thisMessage);   
                } else if (thisChatTab.currentSelectedFriendUserId == 0 && thisMessage.ToUserId == 0) {
                    thisChatTab.CreateFriendChatCell(thisMessage);
                }

                // Check to see if the invite activity message is a NEW FRIEND Approval
                if (thisMessage.ActivityType == ActivityType.Invited && thisMessage.MessageDate > SingletonManager<UserManager>.Instance.user.LastLoginDate) {
                    Friend thisFriend = SingletonManager<UserManager>.Instance.userFriends.Find(obj => obj.FriendUserId == thisMessage.UserId);
                    if (thisFriend == null) {
                        SingletonManager<UserManager>.Instance.GetFriends(
                            delegate (string url, string message, bool success, Action failAction) {
                                thisChatTab.ReloadFriendList();
                            }
                        );
                    }
                }

            }
        }

        /// <summary>
        /// Adds one search-result cell to the chat list and passes its drag and scroll events to
        /// the chat group's ScrollRect.
        /// </summary>
        void createFriendSearchChatCell(User user) {
            GameObject newCell = Instantiate(chatFriendSearchCellPrefab, chatListPrefab.transform);
            newCell.transform.localScale = Vector3.one;
            newCell.transform.localPosition = Vector3.zero;
            FriendSearchCell thisFriendSearchCell = newCell.GetComponent<FriendSearchCell>();
            thisFriendSearchCell.userModel = user;
            thisFriendSearchCell.UpdateUI(false);
            SharedManager.Instance.SetEventTrigger(newCell, EventTriggerType.BeginDrag,
                data => { chatFriendChatGroup.GetComponent<ScrollRect>().SendMessage("OnBeginDrag", data); });
            SharedManager.Instance.SetEventTrigger(newCell, EventTriggerType.Drag,
                data => { chatFriendChatGroup.GetComponent<ScrollRect>().SendMessage("OnDrag", data); });
            SharedManager.Instance.SetEventTrigger(newCell, EventTriggerType.EndDrag,
                data => { chatFriendChatGroup.GetComponent<ScrollRect>().SendMessage("OnEndDrag", data); });
            SharedManager.Instance.SetEventTrigger(newCell, EventTriggerType.Scroll,
                data => { chatFriendChatGroup.GetComponent<ScrollRect>().SendMessage("OnScroll", data); });

            // A coroutine can only be started while this component is active and enabled, so
            // inactive tabs skip the scroll reset.
            if (isActiveAndEnabled) {
                StartCoroutine(ResetScrollToBottom(chatFriendChatGroup));
            }
        }

        /// <summary>
        /// Same wiring as a search cell, but for a message; hiding the info panel first lets a
        /// newly placed message replace the "No Messages" panel.
        /// </summary>
        void CreateFriendChatCell(Message thisMessage) {
            chatFriendInfoPanel.SetActive(false);

            GameObject newCell = Instantiate(chatCellPrefab, chatListPrefab.transform);
            newCell.transform.localScale = Vector3.one;
            newCell.transform.localPosition = Vector3.zero;
            FriendChatCell thisChatCell = newCell.GetComponent<FriendChatCell>();
            thisChatCell.messageModel = thisMessage;
            thisChatCell.shouldShowAllianceDetails = false;
            thisChatCell.UpdateUI();
            SharedManager.Instance.SetEventTrigger(newCell, EventTriggerType.BeginDrag,
                data => { chatFriendChatGroup.GetComponent<ScrollRect>().SendMessage("OnBeginDrag", data); });
            SharedManager.Instance.SetEventTrigger(newCell, EventTriggerType.Drag,
                data => { chatFriendChatGroup.GetComponent<ScrollRect>().SendMessage("OnDrag", data); });
            SharedManager.Instance.SetEventTrigger(newCell, EventTriggerType.EndDrag,
                data => { chatFriendChatGroup.GetComponent<ScrollRect>().SendMessage("OnEndDrag", data); });
            SharedManager.Instance.SetEventTrigger(newCell, EventTriggerType.Scroll,
                data => { chatFriendChatGroup.GetComponent<ScrollRect>().SendMessage("OnScroll", data); });

            if (isActiveAndEnabled) {
                StartCoroutine(ResetScrollToBottom(chatFriendChatGroup));
            }
        }

        /// <summary>
        /// Updates or appends the friend's cell, and reloads the thread when that friend is the one
        /// open, so a change of type (e.g. an accepted request) swaps the panel for the
        /// conversation.
        /// </summary>
        public static void NewFriend(Friend friend) {
            if (singletonObject != null) {
                FriendsChatTab thisChatTab = singletonObject.GetComponent<FriendsChatTab>();
                thisChatTab.ReloadFriendList(friend);

                if (thisChatTab.currentSelectedFriendUserId == friend.FriendUserId) {
                    thisChatTab.ReloadChat(friend.FriendUserId);
                }
            }
        }

        /// <summary>
        /// Waits one frame so the new cell is laid out before the view is set to the bottom
        /// (normalized position 0); the parameter hides the component's own gameObject.
        /// </summary>
        IEnumerator ResetScrollToBottom(GameObject gameObject) {
            yield return null;
            gameObject.GetComponent<ScrollRect>().verticalNormalizedPosition = 0;
        }

        public void SendChatMessage() {
            InputField chatInputField = chatTextFieldPrefab.GetComponent<InputField>();
            if (chatInputField.text != null && chatInputField.text != string.Empty) {
                // With no selection the message goes to user 0, the group chat.
                int chatMessageToUserId = (currentSelectedFriendUserId.HasValue) ? currentSelectedFriendUserId.Value : 0;
                SingletonManager<MessageManager>.Instance.sendPrivateMessage(chatInputField.text, chatMessageToUserId);
                chatInputField.text = string.Empty;
            }
        }

        /// <summary>
        /// Acts only on a positive selection, so group chat (0) and the search view (-1) are
        /// ignored.
        /// </summary>
        public void DeleteFriend() {
            if (currentSelectedFriendUserId != null) {
                if ((currentSelectedFriendUserId != null) && (currentSelectedFriendUserId > 0)) {
                    SingletonManager<UserManager>.Instance.RemoveFriend(currentSelectedFriendUserId.Value);
                    chatFriendDeleteButton.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Drops the friend from userFriends and destroys its cell; if that friend's conversation
        /// is open, it is replaced by the removed panel.
        /// </summary>
        public static void FriendRemoved(int friendUserId) {
            if (singletonObject != null) {
                FriendsChatTab thisChatTab = singletonObject.GetComponent<FriendsChatTab>();

                Friend thisFriend = SingletonManager<UserManager>.Instance.userFriends.Find(obj => obj.FriendUserId == friendUserId);
                if (thisFriend != null) {
                    SingletonManager<UserManager>.Instance.userFriends.Remove(thisFriend);
                    thisChatTab.ReloadFriendList(thisFriend, true);
                }

                if (friendUserId == thisChatTab.currentSelectedFriendUserId) {
                    thisChatTab.ShowChatInfoPanel("Friend Removed");
                }
            }
        }

        /// <summary>
        /// Marks the friend accepted locally by removing and re-adding it, which moves it to the
        /// end of userFriends, then sends the acceptance through UserManager. The list cell is not
        /// refreshed here, and the panel shows a progress message.
        /// </summary>
        public void AcceptFriendRequest() {
            Friend thisFriend = SingletonManager<UserManager>.Instance.userFriends.Find(obj => obj.FriendUserId == currentSelectedFriendUserId);
            if (thisFriend != null) {
                SingletonManager<UserManager>.Instance.userFriends.Remove(thisFriend);
                thisFriend.FriendType = FriendType.FriendTypeFriend;
                SingletonManager<UserManager>.Instance.userFriends.Add(thisFriend);
            }
            SingletonManager<UserManager>.Instance.AcceptFriend(currentSelectedFriendUserId.Value);

            chatFriendInfoPanelText.text = "Accepting friend request...";
            chatFriendInfoPanelAcceptButton.SetActive(false);
            chatFriendInfoPanelRejectButton.SetActive(false);
        }

        /// <summary>
        /// Marks the friend ignored, refreshes its cell in place through the single-friend reload,
        /// and reports the user through UserManager.
        /// </summary>
        public void DeclineFriendRequest() {
            Friend thisFriend = SingletonManager<UserManager>.Instance.userFriends.Find(obj => obj.FriendUserId == currentSelectedFriendUserId);
            if (thisFriend != null) {
                SingletonManager<UserManager>.Instance.userFriends.Remove(thisFriend);
                thisFriend.FriendType = FriendType.FriendTypeIgnore;
                SingletonManager<UserManager>.Instance.userFriends.Add(thisFriend);
                ReloadFriendList(thisFriend);
            }

            SingletonManager<UserManager>.Instance.ReportUser(currentSelectedFriendUserId.Value);

            chatFriendInfoPanelText.text = "Friend Request Ignored";
            chatFriendInfoPanelAcceptButton.SetActive(false);
            chatFriendInfoPanelRejectButton.SetActive(false);
        }
    }
}

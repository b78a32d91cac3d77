// Stand-in for the game's Il2CppScheduleOne.UI.Phone.Messages: the deal window picker (windows the host
// lists in ClosedWindows can't be picked), the dealer management app (shows a dealer's customer count
// against Dealer.MAX_CUSTOMERS and hides the assign button at the cap) and the texts of an offer.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Economy;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Phone.Messages
{
    public class DealWindowSelector : MonoBehaviour
    {
        public List<EDealWindow> ClosedWindows = new List<EDealWindow>();

        public bool IsWindowValid(EDealWindow window) => !ClosedWindows.Contains(window);
    }

    public class DealerManagementApp : MonoBehaviour
    {
        public Dealer SelectedDealer;
        public Button AssignCustomerButton;
        public TextMeshProUGUI CustomerTitleLabel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDisplayedDealer(Dealer dealer)
        {
            SelectedDealer = dealer;
            int count = dealer?.AssignedCustomers?.Count ?? 0;
            if (CustomerTitleLabel != null) CustomerTitleLabel.text = $"Assigned Customers ({count}/{Dealer.MAX_CUSTOMERS})";
            if (AssignCustomerButton != null) AssignCustomerButton.gameObject.SetActive(count < Dealer.MAX_CUSTOMERS);
        }
    }

    public class MessageChain : Il2CppSystem.Object
    {
        public List<string> Messages = new List<string>();
    }
}

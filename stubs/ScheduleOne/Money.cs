// Stand-in for the game's Il2CppScheduleOne.Money: the player's cash and bank balances. FormatAmount
// writes "$1,234" ("$1,234.56" with decimals, "-$50" below zero; includeColor wraps it in a rich-text
// color tag, green for gains and red for losses).
using System;
using System.Globalization;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public float cashBalance;
        public float onlineBalance;

        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false) => cashBalance += change;

        public void CreateOnlineTransaction(string _transaction_Name, float _unit_Amount, float _quantity, string _transaction_Note) =>
            onlineBalance += _unit_Amount * _quantity;

        public static string FormatAmount(float amount, bool showDecimals = false, bool includeColor = false)
        {
            string text = (amount < 0f ? "-$" : "$") + Math.Abs(amount).ToString(showDecimals ? "N2" : "N0", CultureInfo.InvariantCulture);
            return includeColor ? $"<color={(amount < 0f ? "#FF5050" : "#54E717")}>{text}</color>" : text;
        }
    }
}

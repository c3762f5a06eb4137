// Stand-in for Il2CppScheduleOne.Money.MoneyManager: keeps the bank (online) balance, lifetime earnings and the transaction ledger, and changes cash.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;

namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : NetworkSingleton<MoneyManager>
    {
        private float _onlineBalance;
        private float _lifetimeEarnings;

        public Il2CppSystem.Collections.Generic.List<Transaction> ledger { get; set; } = new();

        public bool HasChanged { get; set; }

        public float cashBalance => PlayerSingleton<PlayerInventory>.Instance?.cashInstance?.Balance ?? 0f;

        public float sync___get_value_onlineBalance() => _onlineBalance;

        public void sync___set_value_onlineBalance(float value, bool asServer)
        {
            _onlineBalance = value;
            HasChanged = true;
        }

        public float sync___get_value_lifetimeEarnings() => _lifetimeEarnings;

        public void sync___set_value_lifetimeEarnings(float value, bool asServer)
        {
            _lifetimeEarnings = value;
            HasChanged = true;
        }

        public void CreateOnlineTransaction(string _transaction_Name, float _unit_Amount, float _quantity, string _transaction_Note)
        {
            var transaction = new Transaction(_transaction_Name, _unit_Amount, _quantity, _transaction_Note);
            ledger.Add(transaction);
            sync___set_value_onlineBalance(_onlineBalance + transaction.total_Amount, true);
            if (transaction.total_Amount > 0f)
            {
                sync___set_value_lifetimeEarnings(_lifetimeEarnings + transaction.total_Amount, true);
            }
        }

        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false)
        {
            var cash = PlayerSingleton<PlayerInventory>.Instance?.cashInstance;
            if (cash == null)
            {
                return;
            }
            cash.ChangeBalance(change);
            if (change > 0f)
            {
                sync___set_value_lifetimeEarnings(_lifetimeEarnings + change, true);
            }
            HasChanged = true;
        }
    }
}

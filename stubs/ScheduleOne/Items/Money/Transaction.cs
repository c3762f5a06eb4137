// Stand-in for Il2CppScheduleOne.Money.Transaction: one bank ledger line (name, unit amount, quantity, note).
namespace Il2CppScheduleOne.Money
{
    public class Transaction : Il2CppSystem.Object
    {
        public Transaction(string _transaction_Name, float _unit_Amount, float _quantity, string _transaction_Note)
        {
            transaction_Name = _transaction_Name;
            unit_Amount = _unit_Amount;
            quantity = _quantity;
            transaction_Note = _transaction_Note;
        }

        public string transaction_Name { get; set; }

        public float unit_Amount { get; set; }

        public float quantity { get; set; }

        public string transaction_Note { get; set; }

        public float total_Amount => unit_Amount * quantity;
    }
}

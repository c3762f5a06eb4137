// Stand-in for Il2CppScheduleOne.Persistence.Datas: saved data records (type name plus JSON) for items and conversations.
namespace Il2CppScheduleOne.Persistence.Datas
{
    public class SaveData : Il2CppSystem.Object
    {
        public string DataType;

        public int DataVersion;

        public string GameVersion = string.Empty;

        public SaveData()
        {
            DataType = GetType().Name;
        }

        public string GetJson(bool prettyPrint = true) =>
            System.Text.Json.JsonSerializer.Serialize(ToPlain(this), new System.Text.Json.JsonSerializerOptions { WriteIndented = prettyPrint });

        private static object ToPlain(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case string or bool or int or long or float or double:
                    return value;
                case Enum e:
                    return e.ToString();
                case System.Collections.IEnumerable items:
                    var list = new System.Collections.Generic.List<object>();
                    foreach (var item in items)
                    {
                        list.Add(ToPlain(item));
                    }
                    return list;
            }
            var fields = new SortedDictionary<string, object>(StringComparer.Ordinal);
            for (var type = value.GetType(); type != null && type != typeof(Il2CppSystem.Object) && type != typeof(object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    fields[field.Name] = ToPlain(field.GetValue(value));
                }
            }
            return fields;
        }
    }

    public class ItemData : SaveData
    {
        public string ID;

        public int Quantity;

        public ItemData()
        {
        }

        public ItemData(string id, int quantity)
        {
            ID = id;
            Quantity = quantity;
        }
    }

    public class QualityItemData : ItemData
    {
        public string Quality;

        public QualityItemData()
        {
        }

        public QualityItemData(string id, int quantity, string quality) : base(id, quantity)
        {
            Quality = quality;
        }
    }

    public class CashData : ItemData
    {
        public float CashBalance;

        public CashData()
        {
        }

        public CashData(string id, int quantity, float cashBalance) : base(id, quantity)
        {
            CashBalance = cashBalance;
        }
    }

    public class MessageData : Il2CppSystem.Object
    {
        public int Sender;
        public int MessageId;
        public string Text;
        public bool EndOfChain;
    }

    public class MSGConversationData : SaveData
    {
        public int ConversationIndex;
        public bool Read;
        public Il2CppSystem.Collections.Generic.List<MessageData> MessageHistory = new();
    }
}

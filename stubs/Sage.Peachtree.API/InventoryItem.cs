// Stand-in for the Sage 50 SDK: the inventory items kept in company.json.
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Sage.Peachtree.API
{
    public class PriceLevel
    {
        public string Name { get; set; }
        public decimal UnitPrice { get; set; }
        public int Level { get; set; }
    }

    public class InventoryItem
    {
        public Guid Guid { get; set; }
        public string ID { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string Note { get; set; }
        public string PartNumber { get; set; }
        public bool IsTaxable { get; set; }
        public int SalesTaxType { get; set; }
        public List<PriceLevel> PriceLevels { get; set; } = new List<PriceLevel>();
        public Dictionary<string, string> CustomFieldValues { get; set; } = new Dictionary<string, string>();
        public string Classification { get; set; }
        public bool IsInactive { get; set; }
        public DateTime LastSavedAt { get; set; }
        [JsonInclude, JsonPropertyName("QuantityAvailable")]
        internal decimal StoredQuantityAvailable { get; set; }
        [JsonInclude, JsonPropertyName("QuantityOnHand")]
        internal decimal StoredQuantityOnHand { get; set; }

        public decimal QuantityAvailable(DateTime date)
        {
            return StoredQuantityAvailable;
        }

        public decimal QuantityOnHand(DateTime date)
        {
            return StoredQuantityOnHand;
        }
    }

    public class InventoryItemList : EntityList<InventoryItem>
    {
        internal InventoryItemList(Func<List<InventoryItem>> source) : base(source)
        {
        }
    }
}

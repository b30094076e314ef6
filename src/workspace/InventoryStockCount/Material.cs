/*
 * Carries one material's stock count values: its ID, counted and current amounts, and large unit.
 */
namespace InventoryStockCount
{
    public class Material
    {
        public int MaterialId { get; set; }
        public decimal MaterialAmount { get; set; }
        public decimal MaterialCurrAmount { get; set; }
        public int MaterialUnitLargeId { get; set; }
    }
}

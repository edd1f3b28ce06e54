/*
 * Stores a transmog choice on an item through ExtendedItemDataFramework as a replaced prefab name,
 * a variant and a mesh effect index, saved as one pipe-separated string. PrepareData reads the
 * choice back, falling back to the item's own values.
 */
using ExtendedItemDataFramework;

namespace PriteTix
{
    public partial class PriteTix
    {
        public class TransmogrifyKGdata : BaseExtendedItemComponent
        {
            public string ReplacedPrefab;
            public int Variant;
            public int MeshEffect;

            public override string Serialize()
            {
                return ReplacedPrefab + "|" + Variant + "|" + MeshEffect;
            }

            public override void Deserialize(string data)
            {
                // "Sword|2|4" sets all three fields, and "Sword|2" sets MeshEffect to 0. Any other
                // part count leaves the fields unchanged.
                string[] temp = data.Split('|');
                if (temp.Length == 3)
                {
                    ReplacedPrefab = temp[0];
                    Variant = int.Parse(temp[1]);
                    MeshEffect = int.Parse(temp[2]);
                }

                if (temp.Length == 2)
                {
                    ReplacedPrefab = temp[0];
                    Variant = int.Parse(temp[1]);
                    MeshEffect = 0;
                }
            }

            public override BaseExtendedItemComponent Clone()
            {
                return (BaseExtendedItemComponent)MemberwiseClone();
            }

            public static (string, int, int) PrepareData(ItemDrop.ItemData item)
            {
                // A null item yields an empty name with variant 0 and effect 0.
                if (item == null) return ("", 0, 0);

                var data = item.Extended()?.GetComponent<TransmogrifyKGdata>();
                if (data != null)
                {
                    return (data.ReplacedPrefab, data.Variant, data.MeshEffect);
                }

                // Items without stored transmog data report their own drop prefab name and
                // variant, with effect 0.
                return (item.m_dropPrefab.name, item.m_variant, 0);
            }
        }
    }
}

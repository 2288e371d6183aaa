/*
 * Builds a name-keyed collection of value bags from a flat string array, one bag per row of
 * descriptor attributes. The public constructor uses seven attribute names, NAME through REQUIRED.
 * Sorting orders the bags by CATEGORY and then by NAME.
 */
using System;
namespace DataProvider {
    internal class MetadataDescriptorCollection : NamedCollection<IValueBag> {
        public MetadataDescriptorCollection(String[] columns_)
            : this(columns_, new String[]{"NAME", "SHORT_DESCRIPTION", "TYPE", "VALUES", "DEFAULT", "CATEGORY", "REQUIRED"}) {
        }

        protected internal MetadataDescriptorCollection(String[] columns_, String[] model_)
            : base(new IValueBag[0]) {
            Items = new ExpressionList<IValueBag>();
            
            if ((model_ == null) || (columns_ == null) || (model_.Length == 0) || (columns_.Length == 0)) {
                return ;
            }
            
            // Integer division drops a partial last row: with 7 attribute names, 15 strings give 2
            // rows and the 15th string is ignored. Value i*7+col feeds attribute col of row i.
            int rows = columns_.Length / model_.Length;
            for (int i = 0; i < rows; i++) {
                ElementInfo attributes = new ElementInfo();
                CacheRowWriter writer = new CacheRowWriter(attributes);
                
                writer.SetIgnoreCase(true);
                IValueBag providerSchema = writer;
                for (int col = 0; col < model_.Length; col++) {
                    // A failed write leaves that attribute unset, and the rest of the row is still
                    // filled.
                    try {
                        providerSchema.SetAttribute(model_[col], columns_[i * model_.Length + col]);
                    }
                    catch (ProviderException) {
                    }
                }

                Items.Add(providerSchema);
            }
        }

        public override int Compare(IValueBag x, IValueBag y) {
            if (x != null && y != null) {
                String[] comparisons = new String[2]{"CATEGORY", "NAME"};
                
                int result = 0;
                try
                {
                    // A ProviderException while reading an attribute stops the loop and returns
                    // the result reached so far. Null items compare as equal.
                    for (int i = 0; i < comparisons.Length; i++) {
                        String att1 = x.GetAttribute(comparisons[i]);
                        String att2 = y.GetAttribute(comparisons[i]);

                        result = att1.CompareTo(att2);

                        if (result != 0)
                        {
                            break;
                        }
                    }
                }
                catch (ProviderException)
                {
                }

                return result;
            }

            return 0;
        }

        /// <summary>
        /// Returns an empty name instead of throwing when reading NAME fails.
        /// </summary>
        protected internal override String GetName(IValueBag item) {
            try {
                return item.GetAttribute("NAME");
            }
            catch (ProviderException) {
            }
            return "";
        }
    }
}

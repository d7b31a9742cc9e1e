using System;
using System.Collections.Generic;
using CSPro.Dictionary;

namespace DataViewer
{
    /// <summary>The value labels of items' codes, cached per item and code.</summary>
    public class FormattedValueCacher
    {
        private readonly Dictionary<DictionaryItem, Dictionary<String, String>> cache = new Dictionary<DictionaryItem, Dictionary<String, String>>();

        /// <summary>The code's value label, or the code itself when it has none.</summary>
        public String GetValueLabel(DictionaryItem item, String code)
        {
            Dictionary<String, String> itemCache;
            String valueLabel;

            if (!cache.TryGetValue(item, out itemCache))
                cache[item] = itemCache = new Dictionary<String, String>();

            if (!itemCache.TryGetValue(code, out valueLabel))
                itemCache[code] = valueLabel = item.ValueLabels.TryGetValue(code.Trim(), out valueLabel) ? valueLabel : code;

            return valueLabel;
        }
    }
}

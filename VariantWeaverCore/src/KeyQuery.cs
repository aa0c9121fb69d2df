/*
 * Serializable records for key checks: a query giving a type, a binding and tokens, and an issue
 * entry naming a token with its owner and label.
 */
using System;

namespace VariantWeaver.Core
{
    [Serializable]
    public class KeyQuery
    {
        public string type = "";
        public string binding = "";
        public string[] tokens = Array.Empty<string>();
    }

    [Serializable]
    public class KeyIssue
    {
        public string token = "";
        public string type = "";
        public string binding = "";
        public string owner = "";
        public string label = "";
    }
}

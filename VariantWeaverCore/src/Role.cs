/*
 * Serializable named role with capability strings; the name defaults to Moderator.
 */
using System;
using System.Collections.Generic;

namespace VariantWeaver.Core
{
    [Serializable]
    public class Role
    {
        public string name = "Moderator";
        public List<string> capabilities = new List<string>();
    }
}

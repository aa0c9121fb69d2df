namespace VariantWeaver.Core; [System.Serializable] public class Assignment{ public string identity="" ,role="Moderator"; }

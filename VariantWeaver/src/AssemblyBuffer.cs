/*
 * Plain holder for an array of string parts, an expiry time and two counters.
 */
namespace VariantWeaver
{
    internal sealed class AssemblyBuffer
    {
        public string[] parts;
        public double expires;
        public int length;
        public int received;
    }
}

/*
 * Turns dialogue-graph nodes into trade offers for previews, and separately paces outgoing
 * transport chunks. TradePreview.Find uses SkipOptions to walk past chains of Option nodes. It
 * accepts a Trade node directly through Direct, or a Dialogue node whose choices all lead to
 * Trade, Dialogue or End nodes and yield exactly one trade. Decorate stores that result on each
 * non-null choice of a speech node. TransportSendBudget keeps the last update time and a
 * fractional remainder between calls to Take.
 */
using System;
using System.Linq;

namespace VariantWeaver.Core
{
    [Serializable]
    public sealed class TradeOffer
    {
        public string item="", payment="";
        /// <summary>
        /// An offer paid in Coins is a Buy, and one giving Coins is a Sell; anything else is a
        /// Barter. The payment test comes first, so when both sides are Coins the offer is a Buy.
        /// </summary>
        public string Category { get{ return payment=="Coins"?"Buy":item=="Coins"?"Sell":"Barter";} }
        public int amount, price;
        public bool direct;
        public bool Valid { get{ return !string.IsNullOrWhiteSpace(item)&&!string.IsNullOrWhiteSpace(payment)&&amount>0&&amount<=100000&&price>0&&price<=100000;} }
    }
    public static class TradePreview
    {
        static Node SkipOptions(Graph graph, string target)
        {
            var seen = new System.Collections.Generic.HashSet<string>();
            // Returns null after 32 hops, on an empty target, or when a target repeats in a cycle.
            for (int i=0;i<32&&!string.IsNullOrEmpty(target);i++)
            {
                if(!seen.Add(target))return null;
                Node node=graph.Find(target);if(node==null||node.kind!="Option")return node;
                // An Option with its own nextLinks branches, so there is no single destination to
                // follow.
                if(node.nextLinks!=null&&node.nextLinks.Count>0)return null;
                target=node.next;
            }
            return null;
        }
        static TradeOffer Direct(Node node)
        {
            // The count must be a whole, finite number from 1 to 100000, so the int cast below is
            // exact.
            if(node==null||node.kind!="Trade"||double.IsNaN(node.number)||double.IsInfinity(node.number)||node.number!=Math.Floor(node.number)||node.number<1||node.number>100000)return null;
            int price; if(!int.TryParse(node.text,System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out price))return null;
            TradeOffer offer=new TradeOffer{item=node.reference,amount=(int)node.number,payment=node.key,price=price,direct=true};
            return offer.Valid?offer:null;
        }
        public static TradeOffer Find(Graph graph,string target)
        {
            if(graph==null)return null; Node node=SkipOptions(graph,target);
            var direct=Direct(node);if(direct!=null)return direct;
            if(node==null||node.kind!="Dialogue"||node.choices==null||node.choices.Count==0)return null;
            foreach(Choice option in node.choices)
            {
                // One null choice, or any destination other than Trade, Dialogue or End, rejects
                // the whole node.
                if(option==null)return null;
                Node linked=SkipOptions(graph,option.target);
                if(linked==null||(linked.kind!="Trade"&&linked.kind!="Dialogue"&&linked.kind!="End"))return null;
            }
            var offers=node.choices.Where(c=>c!=null).Select(c=>Direct(SkipOptions(graph,c.target))).Where(o=>o!=null).ToList();
            // Zero trades or several trades are ambiguous, so no offer is returned. The single
            // offer is marked direct=false because it was reached through a choice.
            if(offers.Count!=1)return null;offers[0].direct=false;return offers[0];
        }
        public static void Decorate(Graph graph,Node speech)
        {
            if(speech==null||speech.choices==null)return;
            foreach(Choice choice in speech.choices)if(choice!=null)choice.trade=Find(graph,choice.target);
        }
    }
    public sealed class TransportSendBudget
    {
        /// <summary>
        /// The refill rate and per-call ceiling are in chunks. Without clock history a call grants
        /// 4 chunks, the same as one 1/60 s frame at 240 per second.
        /// </summary>
        public const int ChunksPerSecond=240,MaximumPerUpdate=64; const int InitialAllowance=4;
        double previousUpdate=double.NaN,fractionalAllowance;
        public int Take(double now,bool hasPending)
        {
            if(double.IsNaN(now)||double.IsInfinity(now)){Reset();return hasPending?InitialAllowance:0;}
            double elapsed=double.IsNaN(previousUpdate)?1d/60:now-previousUpdate;previousUpdate=now;
            if(!hasPending){fractionalAllowance=0;return 0;}
            // If the clock went backwards, the carried fraction is dropped and the step is treated
            // as one 1/60 s frame.
            if(elapsed<0){fractionalAllowance=0;elapsed=1d/60;}
            // The cap prevents a stalled or compressed frame from bursting.
            double available=Math.Min(MaximumPerUpdate,fractionalAllowance+Math.Min(elapsed,(double)MaximumPerUpdate/ChunksPerSecond)*ChunksPerSecond);
            // Example: frames 0.01 s apart give 2.4, which returns 2 and carries 0.4; the next
            // gives 2.8, which returns 2 and carries 0.8. The 1e-9 lets a product that lands just
            // below a whole number still count.
            int integral=(int)Math.Floor(available+1e-9);fractionalAllowance=Math.Max(0,available-integral);return integral;
        }
        public void Reset(){previousUpdate=double.NaN;fractionalAllowance=0;}
    }
}

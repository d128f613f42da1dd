/*
 * Lays analysis cards out as a tree in which each leaf holds one card and each inner node splits
 * its area among its children, stacked top to bottom when Vertical or side by side otherwise, in
 * proportion to their weights. Removing and Inserting build new node objects, while Update and
 * SetWeights change nodes in place, and Normalized tidies the shape after edits. BoardPlacement
 * walks a tree, asks each split for child lengths through Lengths, and records a rectangle for
 * every card and a divider for every boundary between siblings. AnalysisViewLayout gives a root a
 * name and id, writes it to JSON, and normalizes the tree when reading it back.
 */
namespace VelroTec.Core.Analise;

using VelroTec.Core.Formato;
using System.Text.Json;

public sealed class LayoutNode
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public AnalysisCard? Card { get; set; }

    /// <summary>
    /// Only consulted for split nodes: when true, children share the height and Place stacks them
    /// downward; when false, they share the width.
    /// </summary>
    public bool Vertical { get; set; }

    public List<LayoutNode> Children { get; set; } = [];

    /// <summary>
    /// Only the ratio between siblings matters, since Lengths divides each weight by the sum of the
    /// free siblings' weights.
    /// </summary>
    public double Weight { get; set; } = 1;

    public static LayoutNode Leaf(AnalysisCard c, double weight = 1) => new() { Card = c, Weight = weight };

    public static LayoutNode Split(bool vertical, IEnumerable<LayoutNode> children, double weight = 1)
        => new() { Vertical = vertical, Children = children.ToList(), Weight = weight };

    /// <summary>
    /// Deep copy that keeps every Id, so a copy and its source answer to the same ids.
    /// </summary>
    public LayoutNode Copy() => new()
    {
        Id = Id,
        Card = Card?.Copy(),
        Vertical = Vertical,
        Children = Children.Select(c => c.Copy()).ToList(),
        Weight = Weight,
    };

    /// <summary>
    /// Collects leaf cards depth first, so the order follows the tree from the first child to the
    /// last.
    /// </summary>
    public List<AnalysisCard> Cards => Card != null
        ? [Card]
        : Children.SelectMany(c => c.Cards).ToList();

    // <=1 filhos viram só o filho; mesma orientação aninhada achata, ordem ao longo do corte preservada com pesos
    public LayoutNode? Normalized()
    {
        if (Card != null) return this;
        var fila = new List<LayoutNode>();
        foreach (var raw in Children.Select(c => c.Normalized()).OfType<LayoutNode>())
        {
            // Leaves and splits of the other orientation stay as single entries; a split with the
            // same orientation is inlined into this one.
            if (raw.Card != null || raw.Vertical != Vertical) fila.Add(raw);
            else
            {
                var total = raw.Children.Sum(g => g.Weight);
                foreach (var o in raw.Children)
                {
                    // The inlined children split the parent's weight by their own ratio: weight 2
                    // with children 1 and 3 gives 0.5 and 1.5. Math.Max keeps an all-zero total
                    // from dividing by zero.
                    o.Weight = raw.Weight * o.Weight / Math.Max(total, 1e-6);
                    fila.Add(o);
                }
            }
        }
        // A lone survivor takes this node's weight and is normalized again, because it may itself
        // be a split with one child.
        if (fila.Count == 1) { fila[0].Weight = Weight; return fila[0].Normalized(); }
        if (fila.Count == 0) return null;
        return new LayoutNode { Id = Id, Vertical = Vertical, Children = fila, Weight = Weight };
    }

    public void Update(Guid id, Action<AnalysisCard> change)
    {
        // Changes the card in place and keeps searching the other branches, so every leaf holding
        // that id is changed.
        if (Card?.Id == id) { change(Card); return; }
        foreach (var c in Children) c.Update(id, change);
    }

    public LayoutNode? LeafOf(Guid id)
    {
        if (Card?.Id == id) return this;
        return Children.Select(c => c.LeafOf(id)).FirstOrDefault(x => x != null);
    }

    public LayoutNode? Removing(Guid id)
    {
        if (Card?.Id == id) return null;
        var restantes = Children.Select(c => c.Removing(id)).OfType<LayoutNode>().ToList();
        // A split that loses all its children disappears, but one left with a single child is kept
        // as it is until Normalized runs.
        if (Card == null && restantes.Count == 0) return null;
        return new LayoutNode { Id = Id, Card = Card, Vertical = Vertical, Children = restantes, Weight = Weight };
    }

    public LayoutNode Inserting(AnalysisCard card, DropSide side, Guid target)
    {
        // The target leaf becomes a new split holding the new card and the old one, each with
        // weight 1. Above and Below make a vertical split, and Above and Left put the new card
        // first. The split takes the old leaf's weight, and the old leaf keeps its Id.
        if (Card?.Id == target)
        {
            var atual = new LayoutNode { Id = Id, Card = Card, Weight = 1 };
            var antes = side == DropSide.Above || side == DropSide.Left;
            return Split(side == DropSide.Above || side == DropSide.Below,
                antes ? new[] { Leaf(card), atual } : new[] { atual, Leaf(card) }, Weight);
        }
        return new LayoutNode
        {
            Id = Id,
            Card = Card,
            Vertical = Vertical,
            Children = Children.Select(c => c.Inserting(card, side, target)).ToList(),
            Weight = Weight,
        };
    }

    public void SetWeights(Guid node, IReadOnlyList<double?> w)
    {
        if (Id == node)
        {
            // A null entry leaves that child's weight unchanged, and entries beyond the child
            // count are ignored.
            for (var i = 0; i < Children.Count && i < w.Count; i++)
            {
                if (w[i] is { } v) Children[i].Weight = v;
            }
        }
        else
        {
            foreach (var c in Children) c.SetWeights(node, w);
        }
    }

    public double Minimum(bool vertical)
    {
        // A minimized card needs only the header height on either axis.
        if (Card != null) return Card.Minimized ? AnalysisLayout.HeaderHeight : vertical ? AnalysisLayout.MinHeight : AnalysisLayout.MinWidth;
        var minimos = Children.Select(c => c.Minimum(vertical)).ToList();
        // Across the split axis the largest child minimum wins; along it the minimums add up with
        // one gap between each pair, so mins of 100 and 100 give 200 plus Gap.
        if (Vertical != vertical) return minimos.DefaultIfEmpty(0).Max();
        return minimos.Sum() + AnalysisLayout.Gap * (minimos.Count - 1);
    }

    /// <summary>
    /// Splits total, after the gaps, among the children. Minimized children are fixed at the header
    /// height first; the rest share what remains by weight.
    /// </summary>
    public double[] Lengths(double total)
    {
        var livres = new SortedSet<int>(Enumerable.Range(0, Children.Count));
        var resto = total - AnalysisLayout.Gap * (Children.Count - 1);
        var outv = new double[Children.Count];
        for (var i = 0; i < Children.Count; i++)
        {
            if (Children[i].Card?.Minimized ?? false)
            {
                outv[i] = AnalysisLayout.HeaderHeight;
                resto -= outv[i];
                livres.Remove(i);
            }
        }
        while (livres.Count > 0)
        {
            var soma = livres.Sum(i => Children[i].Weight);
            foreach (var k in livres) outv[k] = resto * Children[k].Weight / Math.Max(soma, 1e-6);
            // Finds the first child below its minimum, with 0.01 of tolerance. Example: 300 shared
            // by weights 1 and 2 gives 100 and 200; if the first needs 150, it is pinned at 150
            // and the other gets 150.
            var abaixo = livres.Where(i => outv[i] < Children[i].Minimum(Vertical) - 0.01).Cast<int?>().FirstOrDefault();
            if (abaixo is not { } g) break;
            // A last free child keeps its share even when that share is below its minimum.
            if (livres.Count <= 1) break;
            outv[g] = Children[g].Minimum(Vertical);
            resto -= outv[g];
            livres.Remove(g);
        }
        // Negative lengths, left when minimums exceed the space, are clamped to zero.
        return outv.Select(x => Math.Max(0.0, x)).ToArray();
    }

    internal string Json()
        => new JObj().Uuid("id", Id).OptRaw("card", Card?.Json())
            .Bool("vertical", Vertical).Raw("children", J.Arr(Children.Select(c => c.Json())))
            .Num("weight", Weight).ToString();

    /// <summary>
    /// Missing fields fall back to a new Guid, no card, horizontal, no children and weight 1.
    /// </summary>
    internal static LayoutNode From(JsonElement e) => new()
    {
        Id = LayoutJson.Guid(e, "id") ?? Guid.NewGuid(),
        Card = e.TryGetProperty("card", out var c) ? AnalysisCard.From(c) : null,
        Vertical = e.TryGetProperty("vertical", out var v) && v.ValueKind == JsonValueKind.True,
        Children = e.TryGetProperty("children", out var ch) && ch.ValueKind == JsonValueKind.Array
            ? ch.EnumerateArray().Select(From).ToList() : [],
        Weight = e.TryGetProperty("weight", out var w) && w.ValueKind == JsonValueKind.Number ? w.GetDouble() : 1,
    };
}

public readonly record struct Box(double X, double Y, double W, double H)
{
    public double Right => X + W;

    public double Bottom => Y + H;
}

public sealed class BoardPlacement
{
    public List<(AnalysisCard Card, Box Rect)> Cards { get; } = [];

    public List<Divider> Dividers { get; } = [];

    // <summary>Uma divisória no meio do caminho de cada fronteira entre irmãos</summary>
    public sealed record Divider(
        Guid Node,
        int Index,
        bool Vertical,
        Box Rect,
        double[] Lengths,
        double[] Minimums,
        bool[] Fixed)
    {
        /// <summary>
        /// Node id plus the boundary index, which is unique for each divider in one placement.
        /// </summary>
        public string Key => $"{Node}-{Index}";
    }

    public BoardPlacement(LayoutNode root, double width, double height)
    {
        if (root != null)
        {
            Place(root, new Box(0, 0, width, height));
        }
    }

    private void Place(LayoutNode n, Box r)
    {
        if (n.Card != null)
        {
            Cards.Add((n.Card, r));
            return;
        }
        // The split's axis decides whether the height or the width is shared out.
        var lens = n.Lengths(n.Vertical ? r.H : r.W);
        var fixes = n.Children.Select(c => c.Card?.Minimized ?? false).ToArray();
        var start = 0.0;
        for (var i = 0; i < n.Children.Count; i++)
        {
            if (i > 0)
            {
                double gap = AnalysisLayout.Gap;
                // The divider fills the gap just before child i, so Index i-1 names the boundary
                // between children i-1 and i.
                Dividers.Add(new Divider(n.Id, i - 1, n.Vertical,
                    n.Vertical ? new Box(r.X, r.Y + start - gap, r.W, gap) : new Box(r.X + start - gap, r.Y, gap, r.H),
                    lens, n.Children.Select(c => c.Minimum(n.Vertical)).ToArray(), fixes));
            }
            Place(n.Children[i], n.Vertical ? new Box(r.X, r.Y + start, r.W, lens[i]) : new Box(r.X + start, r.Y, lens[i], r.H));
            // Moves past the child and its gap, so each child starts where the previous divider
            // ends.
            start += lens[i] + AnalysisLayout.Gap;
        }
    }
}

public sealed class AnalysisViewLayout
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = "";

    public LayoutNode? Root { get; set; }

    public List<AnalysisCard> Cards => Root?.Cards ?? [];

    public static AnalysisViewLayout Standard(string name, IEnumerable<string> channels)
        => new()
        {
            Name = name,
            Root = LayoutNode.Split(vertical: false, [
                LayoutNode.Leaf(new AnalysisCard { Kind = CardKind.Chart, Channels = channels.ToList() }, 2.3),
                LayoutNode.Leaf(new AnalysisCard { Kind = CardKind.Map }),
            ]),
        };

    internal string Json()
        => new JObj().Uuid("id", Id).Str("name", Name).OptRaw("root", Root?.Json()).ToString();

    internal static AnalysisViewLayout? From(JsonElement e)
    {
        // Input that is not an object, or has no name, yields no layout.
        if (e.ValueKind != JsonValueKind.Object || LayoutJson.Str(e, "name") is not { } name) return null;
        return new AnalysisViewLayout
        {
            Id = LayoutJson.Guid(e, "id") ?? Guid.NewGuid(),
            Name = name,
            Root = e.TryGetProperty("root", out var r) && r.ValueKind == JsonValueKind.Object
                ? LayoutNode.From(r).Normalized() : null,
        };
    }
}

/*
 * Marks the closing tag of a named block, keeping its name and position.
 */
namespace Carbon.Templating.Ast
{
    public sealed class BlockClose : Node
    {
        public BlockClose(int position, string name)
            : base(position, NodeKind.BlockClose)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

/*
 * Generic contract for nodes that accept a visitor and return the visitor's TResult.
 */
namespace AlriMex.Creole
{
    public interface ICreole<TResult>
    {
        TResult Accept(ICreoleVisitor<TResult> visitor);
    }
}

/*
 * Holds an atom type string together with a list of Fn values.
 */
namespace Pelrenia.Basic;

public class AnomalousSF
{
    public string AtomType;
    public List<Fn> Fns;
}

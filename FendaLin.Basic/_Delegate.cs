/*
 * Declares an empty internal type that _SearchCriteria recognises by its full name.
 */
namespace FendaLin.Basic
{
  // private classes
  internal class _Delegate
  {
    public _Delegate()
    {
    }
  }
}

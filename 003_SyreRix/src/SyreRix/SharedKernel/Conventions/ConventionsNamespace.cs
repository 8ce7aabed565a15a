namespace SyreRix.SharedKernel.Conventions
{
    /// <summary>
    /// EventDetailsView imports this namespace but calls nothing in it. A namespace reaches another
    /// assembly only through a type, so this empty class holds it.
    /// </summary>
    public static class ConventionsNamespace
    {
    }
}

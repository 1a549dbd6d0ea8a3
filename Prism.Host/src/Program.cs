/// <summary>
/// Returns exit code zero from Main without doing any work.
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        return 0;
    }
}

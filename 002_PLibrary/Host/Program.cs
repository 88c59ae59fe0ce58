// Host example: runs the push-message work of PLibrary for the step given on the command line.
class Program
{
    static void Main(string[] args)
    {
        PLibrary.Work.Start(args.Length > 0 ? int.Parse(args[0]) : 0);
    }
}

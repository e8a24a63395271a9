namespace ZB_WorkAttendanceAPI
{
    class Program
    {
        static void Main(string[] args)
        {
            var api = new ZBAPI();
            (args.Length > 0 ? api.StartApiAsync(args[0]) : api.StartApiAsync()).Wait();
        }
    }
}

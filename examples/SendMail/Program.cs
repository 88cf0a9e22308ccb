// The library's example: sends one mail and prints the return value, the log and the last error.
// Arguments: sender to[,to...] cc[,cc...] (or "") subject text|HTML content [attachment path...]
using Emailer = GraphAPIEmailer.GraphAPIEmailer;

List<string>? Split(string list) => list == "" ? null : list.Split(',').ToList();

int result = await Emailer.SendMail(args[3], args[4], args[5], args[0], Split(args[1])!, Split(args[2]), args.Length > 6 ? args[6..].ToList() : null);
Console.WriteLine(result);
Emailer.LogMessages!.ForEach(Console.WriteLine);
if (Emailer.Exception != null)
{
    Console.WriteLine(Emailer.Exception.Message);
}

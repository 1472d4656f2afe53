// The host's part: one API call from the command line, the answer printed as JSON.
if (args.Length < 1) { Console.Error.WriteLine("usage: <api name> ['<json parameters>']"); return 2; }
Console.OutputEncoding = System.Text.Encoding.UTF8;
Console.WriteLine(Cloud.Public.Domain.ApiHost.Call(args[0], args.Length > 1 ? args[1] : "{}"));
return 0;

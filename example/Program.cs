using System;
using Torlalor.ToolLicensing.Tll;

// Prints the machine number of each type given on the command line, and the last error after it.
ToolLicensingLibrary library = new ToolLicensingLibrary();
foreach (string arg in args)
{
	string number = library.GetUniqueMachineNumber(int.Parse(arg));
	Console.WriteLine("Type {0}: {1}", arg, string.IsNullOrEmpty(number) ? "no machine number" : number);
	Error error = library.GetLastError();
	if (error == null)
	{
		Console.WriteLine("  no last error");
	}
	else
	{
		Console.WriteLine("  last error {0}.{1}.{2}, {3}: {4}", error.MajorErrorNo, error.MinorErrorNo, error.SysErrorNo, library.GetLastErrorString(), library.GetLastErrorDescription());
	}
}

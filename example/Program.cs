using System;

// The COM client's part: signs the order bundle read from standard input
// with the certificate whose subject CN is the first argument.
public class Program
{
    public static int Main(String[] args)
    {
        PotpSrv1 potpSrv = new HelloDotNet();
        try
        {
            Console.WriteLine(potpSrv.PotpisiNals("", args[0], "", Console.In.ReadToEnd(), ""));
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}

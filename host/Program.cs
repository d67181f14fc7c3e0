// The host's entry point: starts the stand-in game once, then runs each line of standard input (echoed as "> line") until EOF.
public static class Program
{
    public static int Main(string[] args)
    {
        Anfitrion.Arrancar();
        string linea;
        while ((linea = System.Console.In.ReadLine()) != null)
        {
            linea = linea.Trim();
            if (linea.Length == 0)
                continue;
            System.Console.Out.WriteLine("> " + linea);
            Anfitrion.Ejecutar(linea);
        }
        System.Console.Out.Flush();
        return 0;
    }
}

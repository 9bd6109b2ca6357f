/*
 * Reads one comma-separated sample per line from the file named by the third argument, writes each
 * sample to MyFlieSave's two logs and to the sheet named by the first argument, then prints
 * FinalizeExcel's result for the step in the second argument.
 */
using System;
using System.Globalization;
using System.IO;
using WindowsFormsApp1;

// Example <sheet> <frequency range step> <samples file>, one "frequency,current,pressure,power" sample a line.
class Program
{
    static void Main(string[] args)
    {
        MyFlieSave.WriteTimeDivideCharToFlies();
        MyFlieSave.InitializeExcel(args[0]);
        foreach (string line in File.ReadAllLines(args[2]))
        {
            // The invariant culture makes "100.5" parse the same on any locale.
            double[] sample = Array.ConvertAll(line.Split(','), value => double.Parse(value, CultureInfo.InvariantCulture));
            MyFlieSave.WriteAllUartData(sample[0], sample[1], sample[2], sample[3]);
            MyFlieSave.WriteFrequentAndCurrentFlie(sample[0], sample[1]);
            // AddExcelData takes the current before the frequency.
            MyFlieSave.AddExcelData(sample[1], sample[0]);
        }
        Console.WriteLine(MyFlieSave.FinalizeExcel(int.Parse(args[1])));
    }
}

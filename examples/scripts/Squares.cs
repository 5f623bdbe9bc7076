namespace Samples
{
	/// <summary>
	/// A sample script: StatitWorkspace hands it the host object, and Go() prints a sum.
	/// </summary>
	public class Squares : StatitWorkspace
	{
		public void Go()
		{
			int sum = 0;
			for(int i = 1; i <= 10; i++)
				sum += i * i;
			Console.WriteLine("Host object: " + Statit.GetType().Name);
			Console.WriteLine("Sum of the squares of 1 to 10 = " + sum);
		}
	}
}

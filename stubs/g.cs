// Stand-in for the program's string table: g.a hands back its first argument unchanged.
// The program's own strings stay hidden behind these calls; nothing is decoded here.
public static class g
{
	public static string a(string A_0, int A_1)
	{
		return A_0;
	}
}

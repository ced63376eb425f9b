/*
 * Member values match each name's trailing number, plus 100 for Linux.
 */
namespace SuperMap.Update
{
    public enum Platforms
	{	        
		Win32 = 32,
        Win64 = 64,
		Linux32 = 132,
        Linux64 = 164,        
	}
}

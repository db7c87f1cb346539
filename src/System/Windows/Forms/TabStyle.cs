namespace System.Windows.Forms
{
   /// <summary>
   /// The tab styles CustomTabControl draws. Default is not 0, so that setting it builds a provider.
   /// </summary>
   public enum TabStyle
   {
      None = 0,
      Default = 1
   }
}

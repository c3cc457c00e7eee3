namespace Updater.Abstractions
{
   /// <summary>
   /// Entry point that runs the updater with its console arguments.
   /// </summary>
   public interface IMainAppHandler
   {
      /// <summary>
      /// The main init of the app.
      /// </summary>
      /// <param name="args">Console arguments to run the app.</param>
      Task Init(string[] args);
   }
}

namespace fwFileHandling{
	using System;
	using System.IO;
	/// <summary>
	/// Summary description for FileDependency.
	/// </summary>
	public class FileDependency
	{
		private FileSystemWatcher m_fileSystemWatcher;
		/// <summary>
		/// Subscribers get the watcher's own sender and event arguments, passed through unchanged.
		/// </summary>
		public delegate void FileChange(Object sender,FileSystemEventArgs e);
		//a race condition could occur so it has to be synchronized
		public event FileChange OnFileChange;

		/// <summary>
		/// Throws FileNotFoundException (with no file name in it) when the file does not exist, so
		/// a watcher is only ever set up for an existing file.
		/// </summary>
		public FileDependency(string fullFileName)
		{
			FileInfo fileInfo = new FileInfo(fullFileName);
			if(!fileInfo.Exists) throw new FileNotFoundException();
			string dir = Path.GetDirectoryName(fullFileName);
			string file = Path.GetFileName(fullFileName);

			//Create a new FileSystemWatcher and set its properties.
			m_fileSystemWatcher = new FileSystemWatcher();
			m_fileSystemWatcher.Path = dir;
			// The filter is the bare file name, so only that one file in the directory raises
			// events.
			m_fileSystemWatcher.Filter= file;
			m_fileSystemWatcher.EnableRaisingEvents= true;
			//add a delegate to the event invocation list
			m_fileSystemWatcher.Changed += new FileSystemEventHandler(this.fileSystemWatcher_Changed);
		}

		private void fileSystemWatcher_Changed(Object sender, System.IO.FileSystemEventArgs e)
		{
			// Copying the event to a local keeps the null check and the call on the same delegate
			// if a subscriber detaches in between.
			FileChange handler = OnFileChange;
			if(handler != null)
				handler(sender,e);
		}
	}
}

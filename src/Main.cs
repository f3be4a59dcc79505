/*
 * Unity behaviour that starts the tuner. In Awake it initialises the live-data, grid, menu, dial
 * and UI managers and loads dial prefs; in Start it launches a log-saving thread and a UDP receive
 * thread, schedules serial polling and simulation, adds editor sample grids, sets up the dyno
 * sound and loads the XML config. Each Update drives the managers in a fixed order, selects grid 0
 * once, reopens a failed serial port, loads ECU config on request and feeds serial and UDP packets
 * to the live data manager. The UDP thread hands data over through a string field and a volatile
 * flag, OnGUI's buttons set flags that Update acts on, and OnDestroy stops both threads.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using UnityEngine;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

public class Main : MonoBehaviour
{
    public bool mapLoaded;

    public Main()
	{
	} 
	
	
	// This is for UDP DynoRace data logging
	public int port = 8001;
	public string lastReceivedUDPPacket = string.Empty;
    /// <summary>
    /// Set by the Load ECU button in OnGUI and handled once by the next Update, which rebuilds
    /// every grid from the ECU's config data.
    /// </summary>
    private bool loadSerialConfigData = false;
    /// <summary>
    /// Raised when the serial handler reports an EEPROM read; the ECU Connected box stays up until
    /// one of its buttons clears this.
    /// </summary>
    private bool showLoadEEPROMMenu = false;
	/// <summary>
	/// Loop flags for the UDP and log threads; OnDestroy clears them before interrupting the
	/// threads.
	/// </summary>
	private bool runUDP = true;
    private bool runLogThread = true;
	
 
    private Thread logThread;

    bool message = false;

	void callSerial()
    {
        // Scheduled by Start every 0.01 s; Update may replace the handler, so it is read fresh on
        // each call.
        if (VelrotroConfigDataHandler.serialHandler != null)
        {
            VelrotroConfigDataHandler.serialHandler.ProcessNewSerialData();
        }
	}

	private void SimulateSerialData()
    {
        
		// The flag is checked on each call, so turning it off stops simulated packets without
		// cancelling the invoke.
		if (GridFlags.simulateDataLogger)
        {
            // Each tick advances the simulator, then feeds its packet through the same path as
            // real live data.
            engineSimulator.SimulateEngine();
            VelroTroLiveDataManager_001.ProcessNewLiveDataPacket(engineSimulator.packet);
			
		}
	}

    void SaveLogData()
    {
        try {
            // Runs on the log thread and saves about twice a second until runLogThread is cleared.
            // An interrupt during Sleep ends the loop through the first catch, and any other
            // exception also ends it without logging.
            while (runLogThread)
            {
                VelroTroLiveDataManager_001.SaveLogData();
                Thread.Sleep(500);
            }
        }
        catch (ThreadInterruptedException)
        {
        }
        catch (Exception)
        {
        }
    }


    private string messageText = string.Empty;
	
	void OnDestroy () 
	{
        // Flags are cleared first so the loops exit at their next check. Interrupt wakes the log
        // thread from Sleep, and closing the client makes the blocking Receive throw, so both Join
        // calls below can return.
        runLogThread = false;
		runUDP = false;
        if (receiveThread != null)
        {
            receiveThread.Interrupt();
        }
        if (logThread != null)
        {
            logThread.Interrupt();            
        }

        if (client != null)
        {
            client.Close();
            Debug.Log("UDP client closed");
        }
		
		// Logs the exit code described at the UDPRunning field.
		Debug.Log("UDP State: " + UDPRunning);

        // Waits for both threads to finish before the object is gone.
        if (receiveThread != null)
        {
            receiveThread.Join();
        }
        if (logThread != null)
        {
            logThread.Join();
        }
	}
	
	
	

    private void Awake()
    {
        // Keep tuning thread running when app is sent to background.
        Application.runInBackground = true;

        // Caps the frame rate at 30, which sets how often Update polls serial and UDP data.
        Application.targetFrameRate = 30;

        // DialManager.LoadPrefs below needs DialManager.Initialise to have created its list and
        // found its parent.
        VelroTroLiveDataManager_001.Initialise();


        GridManager.Initialise();
        MenuManager.Initialise();
        DialManager.Initialise();
        UIManager.Initialise();

        DialManager.LoadPrefs();

        // The directory above the data folder; the dyno flag file, the editor sample path and the
        // config file are all built from it.
        GridFlags.appDirectory = System.IO.Path.GetDirectoryName(Application.dataPath);

        string dynoStreamsFileName = GridFlags.appDirectory + "//dynotuner.txt";

        // The presence of dynotuner.txt alone enables the dyno interface; its content is not read
        // here. Without it, Update ignores UDP packets.
        if (System.IO.File.Exists(dynoStreamsFileName))
        {
            GridFlags.dynoInterfaceEnabled = true;
            VelroTroLiveDataManager_001.AddDynoStreams();

            Debug.Log("Dyno interface enabled");
        }
        else
        {
            Debug.Log("Dyno interface disabled");
        }

        Debug.Log(Application.dataPath);
        Debug.Log(System.IO.Path.GetDirectoryName(Application.dataPath));
        Debug.Log(Application.absoluteURL);

    }

   

    private bool dynoConnected = false;
    private AudioClip mDynoAudio;
    private AudioSource mDynoSource;

	// VelroTro Engine Simulation Test

    public VelroTroEngineSimulator_001 engineSimulator = new VelroTroEngineSimulator_001();
	
	
	// UDP Data Receive Thread
	private Thread receiveThread;
	// udpclient object
	private UdpClient client;
	
	/// <summary>
	/// Written by the receive thread and read and cleared by Update; volatile so each side sees the
	/// other's writes.
	/// </summary>
	volatile bool newUDPData = false;
	
	volatile int UDPRunning=0;  // 0-Not Started 1-Started 2-Exited 4-Exception 5-Interrupted
	volatile int UDPPackets=0;


    void ReceiveData()
    {
		try {
        UDPRunning=1;
        // Any sender is accepted; Receive overwrites ep with the sender's address.
        IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);
		
        while (runUDP) {
			// Blocks until a datagram arrives on the bound port.
			Byte[] lastReceivedData = client.Receive(ref ep);
			
			if (lastReceivedData != null)
			{	// Mark data as being out of date
				// lastReceivedUDPPacket is a plain string field. Update clears newUDPData and then
				// reads it, so packets that arrive between frames are overwritten and only the
				// latest is used.
				newUDPData = false;
		
				lastReceivedUDPPacket = Encoding.UTF8.GetString(lastReceivedData);

				// Return fresh data
				newUDPData = true;
				
				// For statistical purposes
				GridFlags.UDPPackets++;
			}
			
        }
        
		// Reached only when runUDP is cleared between receives.
		UDPRunning=2; // Exit while not intended
		}
		catch (ThreadInterruptedException) {
			//keep quiet about thread exceptions that are due to app quit - they dont hurt
			UDPRunning=5; // Force Interrupt
		}
		catch (Exception)
		{
			// Closing the client during OnDestroy ends the thread here.
			UDPRunning=4; // Exception Exit			
		}
    }
	
	void Start()
	{
        // Background threads do not keep the process alive at exit; OnDestroy still stops and
        // joins them.
        logThread = new Thread(SaveLogData);
        logThread.IsBackground = true;
        logThread.Start();		


        InvokeRepeating("callSerial", 0, 0.01f);
		
		try {
			// Create local client
			client = new UdpClient(port);
            receiveThread = new Thread (new ThreadStart(ReceiveData));
            receiveThread.IsBackground = true;
            receiveThread.Start();
		}
		catch (Exception)
		{
			Debug.Log("UDP Failed");
		}
	
		// In the editor the simulator is forced on, so simulated packets flow even with no ECU
		// attached.
		if (Application.isEditor)
		{
			GridFlags.simulateDataLogger = true;
			Debug.Log("Editor mode: simulation enabled");
		}
	
		if (GridFlags.simulateDataLogger) 
		{
			InvokeRepeating("SimulateSerialData", 0, 0.05f);
		}
        List<GridData> dataGrids = null;

        // Sample grids load only in the editor; otherwise dataGrids stays null and no grids exist
        // until ECU config is loaded.
        if (Application.isEditor)
        {
            string path = GridFlags.appDirectory + "//Assets//Resources//Sample.augee";

            dataGrids = VelrotroConfigDataHandler.GetDataGridsFromDiskConfigData(path);
        }


        if (dataGrids != null)
        {
            // generate grid data from the configuration data
            foreach (GridData data in dataGrids)
            {

                // Grids are not selected here; the first Update calls SetGrid(0).
                GridManager.CreateGrid(data);
            }
            Debug.Log("Grid Manager Grid Count: " + GridManager.mGridList.Count);
        }

        // A saved COMPORT name opens the ECU interface at 19200 baud; an empty or missing key
        // leaves serial closed until P is pressed.
        if (PlayerPrefs.GetString("COMPORT") != string.Empty)
            VelrotroConfigDataHandler.serialHandler = new VelroTroECUInterface_001(PlayerPrefs.GetString("COMPORT"), 19200);

		// The receive thread may not have set UDPRunning yet, so this log can be skipped even when
		// UDP started.
		if (UDPRunning == 1)
			Debug.Log("UDP Running");        

        AudioSource[] sources = GetComponents<AudioSource>();
        // Index 1 of this object's AudioSources is the dyno sound; with fewer than two sources
        // this throws, and the config loading below does not run.
        mDynoSource = sources[1];
        mDynoAudio = Resources.Load("rollin") as AudioClip;
        mDynoSource.clip = mDynoAudio;
        mDynoSource.Stop();
        dynoConnected = false;      

        #region Config File
        try
        {
                // XmlResolver is null so external entities are not resolved. A missing or
                // malformed file only logs and leaves GridFlags.config unchanged.
                XmlSerializer xmlser = new XmlSerializer(typeof(TunerConfig));
                using StreamReader fs = new StreamReader(GridFlags.appDirectory + "//3DTunerConfig.xml");
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.XmlResolver = null;
                XmlReader reader = XmlReader.Create(fs, settings);
                GridFlags.config = (TunerConfig)xmlser.Deserialize(reader);
                fs.Close();

                Debug.Log("Config file loaded");
        }
        catch (Exception)
        {
            Debug.Log("Failed to read config file");
        }

        // With no config loaded, the TunerConfig constructor's defaults are used and written out
        // as a new file for the next start.
        if (GridFlags.config == null)
        {
            GridFlags.config = new TunerConfig();

            try
            {
                XmlSerializer xmlser = new XmlSerializer(typeof(TunerConfig));
                string fname = GridFlags.appDirectory + "//3DTunerConfig.xml";
                System.IO.FileStream fs = System.IO.File.Create(fname);
                xmlser.Serialize(fs, GridFlags.config);
                fs.Close();

                Debug.Log("New config file loaded");
            }
            catch (Exception)
            {
                Debug.Log("Failed to write new config file");
            }
        }
    #endregion
    }


    void Update()
    {
        // Order each frame is menus, then grids (which record whether the click hit a menu), then
        // UI, then dial alarms.
        MenuManager.Update();
        GridManager.Update();
        UIManager.Update();
        DialManager.CheckAlarms();

        // Start Dyno Gauge Demo
        if (!dynoConnected && GridFlags.UDPPackets > 0)
        {
            Debug.Log("ROLLIN");
            // dynoConnected is never cleared, so the sound starts only on the first UDP packet.
            dynoConnected = true;

            if (!this.mDynoSource.isPlaying)
            {
                this.mDynoSource.Play();
            }
        }


        if (Input.GetKeyDown(KeyCode.P)) 
        {

            // P opens an interface with an empty port name when none exists or its port is closed.
            if (VelrotroConfigDataHandler.serialHandler == null || !VelrotroConfigDataHandler.serialHandler.SerialPortIsOpen)
            {
                VelrotroConfigDataHandler.serialHandler = new VelroTroECUInterface_001(string.Empty, 19200);
            }
        }

        // Runs on the first Update, after Start has added any grids; SetGrid returns early when
        // there are none.
        if (!GridManager.gridDataLoaded)
        {
            GridManager.gridDataLoaded = true;
            GridManager.SetGrid(0);

            OptionsMenu loadMenu = GameObject.Find("Grid").GetComponent<OptionsMenu>();
            if (loadMenu != null)
            {
                loadMenu.ReloadData();
            }        
        }

        if (VelrotroConfigDataHandler.serialHandler != null && VelrotroConfigDataHandler.serialHandler.SerialPortError)
        {
            // A reconnect waits until more than one second (TimeSpan.TicksPerSecond, 10,000,000
            // ticks) has passed since serialCloseTime, never while serialCloseTime is 0, and
            // reuses the old port name.
            if ((DateTime.Now.Ticks - VelrotroConfigDataHandler.serialHandler.serialCloseTime) > TimeSpan.TicksPerSecond && VelrotroConfigDataHandler.serialHandler.serialCloseTime != 0L)
            {
                VelrotroConfigDataHandler.serialHandler = new VelroTroECUInterface_001(VelrotroConfigDataHandler.serialHandler.serialPortNamePublic, 19200);
            }

        }

        // We've connected to the ECU, so determine whether we need to update the EEPROM? or load from it?
        if (VelrotroConfigDataHandler.serialHandler != null && VelrotroConfigDataHandler.serialHandler.eepromReceivedPub)
        {
            this.showLoadEEPROMMenu = true;
            // Cleared so the prompt is raised once per EEPROM read.
            VelrotroConfigDataHandler.serialHandler.eepromReceivedPub = false;

        }

        if (this.loadSerialConfigData)
        {
            this.loadSerialConfigData = false;
            // Existing grids are removed even when this returns null, which leaves no grids.
            List<GridData> dataGrids = VelrotroConfigDataHandler.GetDataGridsFromSerialConfigData();
            
            GridManager.RemoveAllGrids();
            
            if (dataGrids != null)
            {
                // generate grid data from the configuration data
                foreach (GridData data in dataGrids)
                {

                    GridManager.CreateGrid(data);
                }

                GridManager.SetGrid(0);
                OptionsMenu loadMenu = GameObject.Find("Grid").GetComponent<OptionsMenu>();
                if (loadMenu != null)
                {
                    loadMenu.ReloadData();
                }
            }


            // tell the EEPROM manager that we've initialised the config data for our ECU
            GridFlags.syncedWithECU = true;

            // Version mismatch between 3DTune ECU configuration or
            // The ECU software version is less than 107
            if (GridFlags.ECUConfigDataLayoutVersion != "2" || GridFlags.ECUCodeVersionInt < 107)
            {
                // OnGUI shows this until OK is pressed; the check needs layout version exactly "2"
                // and code version at least 107.
                GridFlags.message = true;
                GridFlags.messageText = "WARNING: ECU/3D Tune Version Mismatch";
            }

        }

        if (VelrotroConfigDataHandler.serialHandler != null && VelrotroConfigDataHandler.serialHandler.LiveDataPacketReceived)
        {

            // Each frame with a packet flagged as received passes it to the live data manager.
            VelroTroLiveDataManager_001.ProcessNewLiveDataPacket(VelrotroConfigDataHandler.serialHandler.LiveDataPacket);
        }

		if (newUDPData == true && GridFlags.dynoInterfaceEnabled)
		{
			// Cleared before processing, so a packet arriving meanwhile sets the flag again for
			// the next frame.
			newUDPData = false;
			VelroTroLiveDataManager_001.ProcessDynoDataPacket(lastReceivedUDPPacket);

		}
	
        // At most one ECU command is issued per frame, and only while the ECU is idle. Pending
        // edits take priority over an EEPROM save, and live data is requested only when neither is
        // pending. Edits are held back while Up or Down is held and sent after release.
        if (GridFlags.syncedWithECU && VelrotroConfigDataHandler.serialHandler != null && !VelrotroConfigDataHandler.serialHandler.ECUProcessingCommand)
        {
            if (GridFlags.mTuningMode && GridFlags.gridDataChanged && !Input.GetKey(KeyCode.DownArrow) && !Input.GetKey(KeyCode.UpArrow))
            {
                VelrotroConfigDataHandler.serialHandler.UpdateConfigData(VelrotroConfigDataHandler.activeConfigData);
                GridFlags.gridDataChanged = false;
                Debug.Log("Auto Update EEPROM");
            }
            else if (MenuManager.saveEEPROMRequest)
            {
                Debug.Log("Save EEPROM Request.");
                VelrotroConfigDataHandler.serialHandler.SaveConfigDataToEEPROM();
                MenuManager.saveEEPROMRequest = false;
            }
            else if (VelrotroConfigDataHandler.serialHandler != null && !VelrotroConfigDataHandler.serialHandler.SerialPortError && !VelrotroConfigDataHandler.serialHandler.ECUProcessingCommand)
            {
                VelrotroConfigDataHandler.serialHandler.GetLiveData();
            }
        }
    }

    void OnGUI()
    {
        // The prompt takes priority over the warning, so at most one box is drawn.
        if (this.showLoadEEPROMMenu)
        {
            GUI.depth = 0;
            GUI.Box(new Rect(Screen.width / 2 - 100, Screen.height / 2 - 25, 200, 50), "ECU Connected");
            
            // Buttons are placed from the screen centre, e.g. on an 800-wide screen Load ECU
            // starts at x 305 and Cancel at x 405.
            if (GUI.Button(new Rect(Screen.width / 2 - 95, Screen.height / 2,  90, 20), "Load ECU"))
            {
                this.loadSerialConfigData = true;
            	this.showLoadEEPROMMenu = false;
            }
            
            if (GUI.Button(new Rect(Screen.width / 2 + 5, Screen.height / 2, 90, 20), "Cancel"))
            {
                this.showLoadEEPROMMenu = false;
            }
        }
        else if (GridFlags.message)
        {
            GUI.depth = 0;
            // The warning box is 250 wide, wider than the 200-wide prompt, so longer message text
            // fits.
            GUI.Box(new Rect(Screen.width / 2 - 100, Screen.height / 2 - 25, 250, 50), GridFlags.messageText);
            if (GUI.Button(new Rect(Screen.width / 2 - 55, Screen.height / 2, 90, 20), "OK"))
            {
                GridFlags.message = false;
            }

        }

    }

}

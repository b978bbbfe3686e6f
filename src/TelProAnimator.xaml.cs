/*
 * Loads a comma-separated flight export into one flat field array, then slices header values and
 * fixed-stride data rows out of it into per-column arrays that every display method indexes by the
 * shared row index DisplayIndex. ReadFile must run before ParseCSVData, and both before any
 * display call. Each displayed step runs SetApogeeFlag first, because the altitude and velocity
 * source choice reads the apogee flag; it then fills the text labels, rotates the 3D model from
 * that row's quaternion and refreshes the flight-event labels. Playback is an async loop on the UI
 * thread that awaits a delay between steps and advances the index either by a decimation step or,
 * in real-time mode, by elapsed wall-clock time. The stop button, scroll bar and rate buttons
 * steer that loop only through the shared fields it reads between steps.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;

namespace _3DKATE_OrientationViewer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    { 

        /// <summary>
        /// Holds every field of the file in reading order with row boundaries dropped, so header
        /// values and data rows are found purely by flat index arithmetic.
        /// </summary>
        string [] CSVData = new string[1000000];
        Int32 CSVDataLength = 0;
        /// <summary>
        /// Stride between data rows in the flat array, set from the file's column count; a row with
        /// a different field count would shift every row after it.
        /// </summary>
        Int32 ColumnCount = 36;
        Int32 RowCount = 0;
        /// <summary>
        /// Rows advanced per playback step: 5 up to TimeSwitchIndex unless full rate is chosen, 1
        /// after it.
        /// </summary>
        Int32 SampleDecimation = 5;
        /// <summary>
        /// Milliseconds awaited between playback steps, derived from the speed bar by inversion in
        /// scrollSpeedValueChanged.
        /// </summary>
        Int32 msecDelay = 20;
        Int32 MinFileColumns = 36;
        float FileColumns = 0;

        DateTime StartTime;
        DateTime CurrentTime;
        /// <summary>
        /// Row that real-time playback counts from; InitRealTimeStart sets it, and ParseCSVData
        /// also sets it to the last row whose time reads as zero.
        /// </summary>
        Int32 startTimeIndex;
        Int32 currentTime_ms;
        /// <summary>
        /// Wall-clock milliseconds per row in real-time mode; ParseCSVData sets it again when a
        /// zero-time row is found.
        /// </summary>
        Int32 simTimeInc_ms = 10;

        /// <summary>
        /// True while the playback loop runs; the scroll handlers use it to tell the loop's own bar
        /// updates from user moves.
        /// </summary>
        Boolean DisplayFWD = false;
        /// <summary>
        /// True from the start of the playback loop until it ends, so Start while it runs resumes
        /// that loop instead of starting a second one.
        /// </summary>
        Boolean PlaybackRunning = false;
        Boolean UsableFileFormat = false;
        Boolean RealTimeDisplay = false;

        string PassedFileName = "";

        string RocketID;
        string MotorID;
        string DateID;
        string FlyerID;
        string LocationID;
        string AltUnits;
        string VelUnits;
        string AccUnits;

        /// <summary>
        /// Current row index, shared by the playback loop, both scroll bar handlers and rewind.
        /// </summary>
        static Int32 DisplayIndex;

        /// <summary>
        /// Replaced in InitControls by the panel's starting brush, which the White option restores.
        /// </summary>
        public SolidColorBrush BackColor = new SolidColorBrush();

        // data column offsets within a row
        Int32 AccAltitudeOffset = 3;
        /// <summary>
        /// Offsets are added to the flat index of a row's first field, which holds its time.
        /// </summary>
        Int32 AccVelocityOffset = 2;
        Int32 AccAccelerationOffset = 1;
        Int32 GPSAltitudeOffset = 5;
        Int32 GPSVelocityOffset = 7;
        Int32 quatFieldOffset = 30;
        Int32 tiltAngleOffset = 24;
        Int32 RollRateOffset = 25;
        Int32 GPSFixStatOffset = 16;
        Int32 BaroAltitudeOffset = 4;

        // header field positions
        Int32 FileTypeIndex = 1;
        /// <summary>
        /// Flat index of the last header field; the first data row begins at the next index.
        /// </summary>
        Int32 LastHeaderIndex = 395;
        Int32 RocketIDIndex = 110;
        Int32 MotorIDIndex = 146;
        Int32 DateIDIndex = 38;
        Int32 FlyerIDIndex = 74;
        Int32 LocationIDIndex = 182;
        Int32 Stage1BOTimeIndex = 56;
        Int32 Stage2StartTimeIndex = 92;
        Int32 Stage2BOTimeIndex = 128;
        Int32 Stage3StartTimeIndex = 164;
        Int32 Stage3BOTimeIndex = 200;
        Int32 ApogeeTimeIndex = 61;
        Int32 MainDeployTimeIndex = 133;
        Int32 LandedTimeIndex = 169;
        Int32 AltUnitsIndex = 7;
        Int32 VelUnitsIndex = 10;
        Int32 AccUnitsIndex = 13;
        Int32 FileColumnsIndex = 4;

        /// <summary>
        /// First row whose time gap exceeds twice the starting step; playback steps five rows
        /// before it and one row after it.
        /// </summary>
        Int32 TimeSwitchIndex = 0;
        /// <summary>
        /// Recomputed per displayed row by SetApogeeFlag; without a GPS fix it switches altitude to
        /// the barometric column and freezes velocity.
        /// </summary>
        Boolean ApogeeComplete = false;

        /// <summary>
        /// Event times in seconds read from the header; 0, which a failed parse also leaves, means
        /// the event is not recorded and suppresses its label.
        /// </summary>
        float ApogeeTime = 0;
        float Stage1BOTime = 0;
        float Stage2BOTime = 0;
        float Stage3BOTime = 0;
        float Stage2StartTime = 0;
        float Stage3StartTime = 0;
        float MainChuteTime = 0;
        float LandingTime = 0;
        float FileType = 0;

        /// <summary>
        /// Row columns are kept as raw text so they display exactly as written in the file.
        /// </summary>
        string[] TimeSec = new string[40000];
        string[] TiltAngle = new string[40000];
        string[] AccAltitude = new string[40000];
        string[] AccVelocity = new string[40000];
        string[] GPSAltitude = new string[40000];
        string[] GPSVelocity = new string[40000];
        string[] RollRate = new string[40000];
        string[] GPSfixStat = new string[40000];
        string[] BaroAltitude = new string[40000];
        string[] AccAcceleration = new string[40000];

        string DisplayVelocity = "";
        string LastDisplayVelocity = "";
        string DisplayAltitude = "";

        /// <summary>
        /// Quaternion components per row; ParseCSVData stores 0 for a component that fails to
        /// parse.
        /// </summary>
        float[] QuatW = new float[40000];
        float[] QuatX = new float[40000];
        float[] QuatY = new float[40000];
        float[] QuatZ = new float[40000];
        float[] fltTimeSec = new float[40000];


        /// <summary>
        /// OnInitialized runs during InitializeComponent, so PassedFileName is already set when
        /// ParameterStartUp runs.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            
            StartupTransform();
            InitControls();
            ParameterStartUp();
        }

        /// <summary>
        /// Index 0 of the argument list is the program path, so a count above 1 means a file was
        /// passed; arguments beyond the first are ignored.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            string[] arguments = Environment.GetCommandLineArgs();
            if(arguments.Count() > 1)
                PassedFileName = arguments[1];
            
            
        }
        /// <summary>
        /// Gives the model its resting pose before any file is loaded; group children apply in
        /// order, so the Z offset is added after scaling and is not itself scaled.
        /// </summary>
        void StartupTransform()
        {
            //
            //   Initial scale and rotate of the Rocket from Blender to WPF
            //
            Transform3DGroup xformGroup1 = new Transform3DGroup();

            ScaleTransform3D scale3D;
            scale3D = new ScaleTransform3D(0.0002, 0.0002, 0.0002, 0.0, 0.0, 0.0);
            xformGroup1.Children.Add(scale3D);

            TranslateTransform3D translate = new TranslateTransform3D();
            translate.OffsetZ = -.075;
            xformGroup1.Children.Add(translate);

            //
            //   Rotate about the X axis to bring Blender's Z axis up into WPF's Y axis.
            //

            RotateTransform3D  myRotateTransform3D = new RotateTransform3D();
            AxisAngleRotation3D myAngleRotation3D= new AxisAngleRotation3D();

            myAngleRotation3D.Axis = new Vector3D(1, 0.0, 0);
            myAngleRotation3D.Angle = -97 ;
            myRotateTransform3D.Rotation = myAngleRotation3D;
            xformGroup1.Children.Add(myRotateTransform3D);



            // Replaces any earlier transform; ApplyQuaternion later builds and assigns a fresh one
            // on each step.
            RocketModel.Transform = xformGroup1;
        }
        void InitControls()
        {
            // Assigning Value raises scrollSpeedValueChanged, which inverts it, so a value of 20
            // yields msecDelay 500 + 10 - 20 = 490.
            scrollSpeed.Maximum =500;
            scrollSpeed.Minimum = 10;
            scrollSpeed.Value = msecDelay;
            scrollSpeed.LargeChange = 20;
            scrollSpeed.SmallChange = 1;

            scrollIndex.LargeChange = 10;
            scrollIndex.SmallChange = 1;
            
            txtApogee.Content = "";
            txtLanded.Content = "";
            txtMotorOn.Content = "";
            txtMMnChute.Content = "";

            // preserve background color for reset
            BackColor = (SolidColorBrush)myDockPanel.Background;

             
            // The window icon comes from an application resource through a pack URI.
            Uri myuri = new Uri("pack://application:,,,/TelemProIcon.ico", UriKind.RelativeOrAbsolute);
            base.Icon = BitmapFrame.Create(myuri);


        }

        /// <summary>
        /// Runs the same load-and-reset sequence as btnGetDataClick for a file named on the command
        /// line, and hides and disables the open button so only that file is shown.
        /// </summary>
        void ParameterStartUp()
        {
            if (PassedFileName !="")
            {
                btnGetData.Opacity = 0;
                btnGetData.IsEnabled = false;
                lblFileHint.Content = "";
                ReadFile(PassedFileName);
                ParseCSVData();

                if (UsableFileFormat == true)
                {

                    // Maximum sits five rows below the last parsed row, matching the stop
                    // condition of the playback loop.
                    scrollIndex.Maximum = RowCount - 5;
                    scrollIndex.Minimum = 0;
                    scrollIndex.Value = 0;

                    WriteFlightInfo();
                    EnableUI();

                    DisplayIndex = 0;
                    txtApogee.Content = "";
                    txtLanded.Content = "";
                    txtMotorOn.Content = "";
                    txtMMnChute.Content = "";
                    ApogeeComplete = false;

                    WriteFlightInfo();
                    // Only the text is drawn here, so the model keeps its resting pose and the
                    // event labels stay blank until the first step.
                    WriteDisplay(DisplayIndex);
                }
                else
                {
                    DisableUI();
                }
            }

        }
        void EnableUI()
        {
            btnStart.IsEnabled = true;
            btnStop.IsEnabled = true;
            btnRewind.IsEnabled = true;
            scrollIndex.IsEnabled = true;
            scrollSpeed.IsEnabled = true;
            rbtnBlack.IsEnabled = true;
            rbtnWhite.IsEnabled = true;
            rbtnGreen.IsEnabled = true;
            rbtnfullSampleRate.IsEnabled = true;
            rbtnlowSampleRate.IsEnabled = true;
            rbtnRealTime.IsEnabled = true;

        }
        /// <summary>
        /// Stops playback and clears every data label so nothing from a previously loaded file
        /// stays on screen.
        /// </summary>
        void DisableUI()
        {
            DisplayFWD = false;
            btnStart.IsEnabled = false;
            btnStop.IsEnabled = false;
            btnRewind.IsEnabled = false;
            scrollIndex.IsEnabled = false;
            scrollSpeed.IsEnabled = false;
            rbtnBlack.IsEnabled = false;
            rbtnWhite.IsEnabled = false;
            rbtnGreen.IsEnabled = false;
            rbtnfullSampleRate.IsEnabled = false;
            rbtnlowSampleRate.IsEnabled = false;
            rbtnRealTime.IsEnabled = false;

            txtApogee.Content = "";
            txtLanded.Content = "";
            txtMotorOn.Content = "";
            txtMMnChute.Content = "";
            txtFltDate.Content = "";
            txtFlyer.Content = "";
            txtLocation.Content = "";
            txtMotor.Content = "";
            txtRktName.Content = "";
            txtTime.Content = "";
            txTilt.Content = "";
            txtAlt.Content = "";
            txtVel.Content = "";
            txtRollRate.Content = "";
            txtAccel.Content = "";
            txtTimeStepSz.Content = "";
        }

        /// <summary>
        /// TextFieldParser splits each line on commas, honouring quoted fields; each row's fields
        /// go straight after the previous row's, and reading stops once the field counter reaches
        /// 1,000,000.
        /// </summary>
        void ReadFile(string Fname)
        {
            TextFieldParser parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(Fname);
            Int32 icount = 0;

            parser.TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.Delimited;
            parser.SetDelimiters(",");
            while (!parser.EndOfData && icount < CSVData.Length)
            {
                //Processing row
                string[] fields = parser.ReadFields();
                foreach (string field in fields.Take(CSVData.Length - icount))
                {
                    CSVData[icount] = field;
                    icount++;
                }
            }
            parser.Close();
            // Number of fields read; fields past it may hold data from an earlier, larger file.
            CSVDataLength = icount;
        }

        /// <summary>
        /// The file is accepted only when the field at FileTypeIndex parses to 1 and the field at
        /// FileColumnsIndex is at least MinFileColumns; otherwise the row arrays are left as they
        /// were.
        /// </summary>
        void ParseCSVData()
        {
            Int32 i = 0;
            Int32 ReadPointer = 0;
            Boolean QuatMissing = false;
            float prevTimeSec = 0;
            float simIncr = 0;
            Boolean GotFirstTime = false;
            Boolean FirstSwitch = false;

            RocketID = CSVData[RocketIDIndex];
            MotorID = CSVData[MotorIDIndex];
            DateID = CSVData[DateIDIndex];
            FlyerID = CSVData[FlyerIDIndex];
            LocationID = CSVData[LocationIDIndex];
            AltUnits = CSVData[AltUnitsIndex];
            VelUnits = CSVData[VelUnitsIndex];
            AccUnits = CSVData[AccUnitsIndex];

            // The empty bodies are intended: TryParse leaves 0 on failure, and 0 then fails the
            // format check below.
            if (float.TryParse(CSVData[FileTypeIndex], out FileType)) { }
            if (float.TryParse(CSVData[FileColumnsIndex], out FileColumns)) { }


            if (FileType == 1 && (((int)FileColumns >= MinFileColumns)))
            {
                UsableFileFormat = true;
                ColumnCount = (Int32)FileColumns;
                TimeSwitchIndex = 0;

                if (float.TryParse(CSVData[ApogeeTimeIndex], out ApogeeTime)) { }
                if (float.TryParse(CSVData[Stage1BOTimeIndex], out Stage1BOTime)) { }
                if (float.TryParse(CSVData[Stage2BOTimeIndex], out Stage2BOTime)) { }
                if (float.TryParse(CSVData[Stage3BOTimeIndex], out Stage3BOTime)) { }
                if (float.TryParse(CSVData[Stage2StartTimeIndex], out Stage2StartTime)) { }
                if (float.TryParse(CSVData[Stage3StartTimeIndex], out Stage3StartTime)) { }
                if (float.TryParse(CSVData[MainDeployTimeIndex], out MainChuteTime)) { }
                if (float.TryParse(CSVData[LandedTimeIndex], out LandingTime)) { }

                // data rows start after the header
                for (i = LastHeaderIndex + 1; i + ColumnCount <= CSVDataLength; i += ColumnCount)
                {

                    // With LastHeaderIndex 395 and a stride of 36, row 0 starts at field 396 and
                    // row 1 at 432, so row 1's tilt is field 432 + 24 = 456.
                    TimeSec[ReadPointer] = CSVData[i];
                    TiltAngle[ReadPointer] = CSVData[i + tiltAngleOffset];

                    AccAltitude[ReadPointer] = CSVData[i + AccAltitudeOffset];
                    AccVelocity[ReadPointer] = CSVData[i + AccVelocityOffset];
                    GPSAltitude[ReadPointer] = CSVData[i + GPSAltitudeOffset];
                    GPSVelocity[ReadPointer] = CSVData[i + GPSVelocityOffset];
                    RollRate[ReadPointer] = CSVData[i + RollRateOffset];
                    GPSfixStat[ReadPointer] = CSVData[i + GPSFixStatOffset];
                    BaroAltitude[ReadPointer] = CSVData[i + BaroAltitudeOffset];
                    AccAcceleration[ReadPointer] = CSVData[i + AccAccelerationOffset];

                    // The first positive time becomes the base step simIncr; later rows flag the
                    // first gap where gap minus step exceeds the step. Example: first time 0.01,
                    // then 0.02 gives 0.02 - 0 - 0.01 = 0.01, not above 0.01; a jump from 5.00 to
                    // 5.05 gives 0.04 and sets TimeSwitchIndex there.
                    if(float.TryParse(TimeSec[ReadPointer], out fltTimeSec[ReadPointer]))
                    {
                        if (GotFirstTime == true && (FirstSwitch == false))
                        {
                            if((fltTimeSec[ReadPointer]-prevTimeSec-simIncr) > simIncr)
                            {
                                FirstSwitch = true;
                                TimeSwitchIndex = ReadPointer;
                            }
                            prevTimeSec = fltTimeSec[ReadPointer];
                        }
                        else
                        {
                            if(fltTimeSec[ReadPointer]>0)
                            {
                                GotFirstTime = true;
                                simIncr = fltTimeSec[ReadPointer];
                            }
                            
                        }
                        
                    }





                    // TryParse stores 0 when the time fails to parse, so such a row also counts as
                    // a zero-time row here.
                    if (fltTimeSec[ReadPointer] == 0)
                    {
                        startTimeIndex = ReadPointer;
                        // Real-time mode advances one row per 10 ms of wall clock before the
                        // switch row.
                        simTimeInc_ms = 10;
                    }


                    
                    // Once any component fails, QuatMissing stays true and the && zeroes every
                    // later component of that row even if it parses; earlier components keep their
                    // values, and W restarts the check for each row.
                    if (float.TryParse(CSVData[i + quatFieldOffset], out QuatW[ReadPointer]))
                    {
                        QuatMissing = false;
                    }
                    else
                    {
                        QuatMissing = true;
                        QuatW[ReadPointer] = 0;
                    }
                    if (float.TryParse(CSVData[i + quatFieldOffset + 1], out QuatX[ReadPointer]) && (QuatMissing == false))
                    {
                        QuatMissing = false;
                    }
                    else
                    {
                        QuatMissing = true;
                        QuatX[ReadPointer] = 0;
                    }
                    if (float.TryParse(CSVData[i + quatFieldOffset + 2], out QuatY[ReadPointer]) && (QuatMissing == false))
                    {
                        QuatMissing = false;
                    }
                    else
                    {
                        QuatMissing = true;
                        QuatY[ReadPointer] = 0;
                    }
                    if (float.TryParse(CSVData[i + quatFieldOffset + 3], out QuatZ[ReadPointer]) && (QuatMissing == false))
                    {
                        QuatMissing = false;
                    }
                    else
                    {
                        QuatMissing = true;
                        QuatZ[ReadPointer] = 0;
                    }
                    // Ends as the index of the last parsed row, one less than the number of rows.
                    RowCount = ReadPointer;
                    ReadPointer++;
                }
            }
            else
            {
                // The caller disables the controls; arrays from a previous file are not cleared.
                UsableFileFormat = false;
                MessageBox.Show("I don't recognize this file type");

            }
        }

        void WriteFlightInfo()
        {
            txtFltDate.Content = "Flight Date: " + DateID;
            txtFlyer.Content = "Flyer: " + FlyerID;
            txtLocation.Content = "Location: " + LocationID;
            txtMotor.Content = "Motor: " + MotorID;
            txtRktName.Content = "Rocket: " + RocketID;
        }
        /// <summary>
        /// The source selectors run first because they fill DisplayAltitude and DisplayVelocity;
        /// acceleration text is cut to five characters, so "12.3456" shows as "12.34".
        /// </summary>
        void WriteDisplay(Int32 itemNo)
        {
            
            SelectAltitudeSource(itemNo);
            SelectVelocitySource(itemNo);
            
            txtTime.Content = TimeSec[itemNo] + " seconds";          
            txTilt.Content = "Tilt Angle:  " + TiltAngle[itemNo] + " deg";
            txtAlt.Content = DisplayAltitude;
            txtVel.Content = DisplayVelocity;
            txtRollRate.Content = "Roll rate deg/s: " + RollRate[itemNo];

            string TmpStr;
            TmpStr = AccAcceleration[itemNo];
            if (TmpStr.Length > 5)
                TmpStr = AccAcceleration[itemNo].Substring(0, 5);
            txtAccel.Content = "Acceleration: " + TmpStr + " " + AccUnits;


            // Compares DisplayIndex rather than itemNo; every caller passes DisplayIndex, so the
            // two agree.
            if (DisplayIndex > TimeSwitchIndex)
            {
                txtTimeStepSz.Content = "Display Time Step: 0.2 Sec";
            }
            else
            {
                if (SampleDecimation == 1)
                {
                    txtTimeStepSz.Content = "Display Time Step: 0.01 Sec";
                }
                else
                {
                    txtTimeStepSz.Content = "Display Time Step: 0.05 Sec";
                }
            }
        }
        /// <summary>
        /// Fix codes are matched as exact strings, so only those four spellings select GPS; with no
        /// fix, accelerometer altitude is used before apogee and barometric altitude after, which
        /// needs SetApogeeFlag to have run for this row.
        /// </summary>
        void SelectAltitudeSource(Int32 itemNo)
        {
            if (GPSfixStat[itemNo] == "6" | GPSfixStat[itemNo] == "4" | GPSfixStat[itemNo] == "4.1" | GPSfixStat[itemNo] == "6.1")
            {
                DisplayAltitude = GPSAltitude[itemNo];
                DisplayAltitude = "Altitude(GPS): " + DisplayAltitude + " " + AltUnits;
            }
            else
            {
                if (ApogeeComplete == false)
                {
                    DisplayAltitude = AccAltitude[itemNo];
                    DisplayAltitude = "Altitude(Acc): " + DisplayAltitude + " " + AltUnits;
                }
                else
                {
                    DisplayAltitude = BaroAltitude[itemNo];
                    DisplayAltitude = "Altitude(Baro): " + DisplayAltitude + " " + AltUnits;
                }
            }

        }
        /// <summary>
        /// LastDisplayVelocity keeps the last raw number shown, so after apogee without a fix the
        /// velocity of whichever row was drawn before is repeated, including after a scrub.
        /// </summary>
        void SelectVelocitySource(Int32 itemNo)
        {
            if (GPSfixStat[itemNo] == "6" | GPSfixStat[itemNo] == "4" | GPSfixStat[itemNo] == "4.1" | GPSfixStat[itemNo] == "6.1")
            {
                DisplayVelocity = GPSVelocity[itemNo];
                LastDisplayVelocity = DisplayVelocity;
                DisplayVelocity = "Velocity(GPS): " + DisplayVelocity + " " + VelUnits;
            }
            else
            {
                if (ApogeeComplete == false)
                {
                    DisplayVelocity = AccVelocity[itemNo];
                    LastDisplayVelocity = DisplayVelocity;
                    DisplayVelocity = "Velocity(Acc): " + DisplayVelocity + " " + VelUnits;
                }
                else
                {
                    DisplayVelocity = "Velocity(No Fix): " + LastDisplayVelocity + " " + VelUnits;
                }
            }

        }
        /// <summary>
        /// Recomputed for every row, so scrubbing back before ApogeeTime clears it; an ApogeeTime
        /// of 0 never sets it.
        /// </summary>
        void SetApogeeFlag(Int32 itemNo)
        {
            ApogeeComplete = false;
            if ((fltTimeSec[itemNo] > ApogeeTime) && (ApogeeTime > 0))
                ApogeeComplete = true;
        }
        /// <summary>
        /// Each label is recomputed from this row's time, so moving backwards clears labels for
        /// later events. Motor checks run in order and a later stage overwrites an earlier one;
        /// with Stage1BOTime 1.5, time 1.2 shows "1st Motor On" and 1.6 shows nothing unless stage
        /// 2 has started.
        /// </summary>
        void WriteStatusDisplay(Int32 itemNo)
        {
            if (ApogeeComplete == true)
            {
                txtApogee.Content = "Apogee Reached";
            }
            else
            {
                txtApogee.Content = "";
            }
            if ((fltTimeSec[itemNo] > LandingTime) && (LandingTime > 0))
            {
                txtLanded.Content = "Landed";
            }
            else
            {
                txtLanded.Content = "";
            }
            if ((fltTimeSec[itemNo] > MainChuteTime) && (MainChuteTime > 0))
            {
                txtMMnChute.Content = "Main Chute";
            }
            else
            {
                txtMMnChute.Content = "";
            }

            txtMotorOn.Content = "";
            if ((fltTimeSec[itemNo] > 0) && (Stage1BOTime > 0) && (fltTimeSec[itemNo] <= Stage1BOTime))
                txtMotorOn.Content = "1st Motor On";
            if ((fltTimeSec[itemNo] >= Stage2StartTime) && (Stage2StartTime > 0) && (fltTimeSec[itemNo] <= Stage2BOTime))
                txtMotorOn.Content = "2nd Motor On";
            if ((fltTimeSec[itemNo] >= Stage3StartTime) && (Stage3StartTime > 0) && (fltTimeSec[itemNo] <= Stage3BOTime))
                txtMotorOn.Content = "3rd Motor On";

        }

        /// <summary>
        /// Normalising first lets the row's raw components be any length, e.g. (2,0,0,0) becomes
        /// (1,0,0,0); a row without a quaternion keeps the last pose. The transform is rebuilt from
        /// scratch each step with scale, offset and a -90 degree tilt, and the recorded rotation
        /// applied last.
        /// </summary>
        void ApplyQuaternion(Int32 itemNo)
        {
            double QMag = 0;
            double Qw = 0;
            double Qx = 0;
            double Qy = 0;
            double Qz = 0;

            QMag = System.Math.Sqrt((QuatW[itemNo] * QuatW[itemNo]) + (QuatX[itemNo] * QuatX[itemNo]) + (QuatY[itemNo] * QuatY[itemNo]) + (QuatZ[itemNo] * QuatZ[itemNo]));
            if (QMag == 0)
                return;
            Qw = QuatW[itemNo] / QMag;
            Qx = QuatX[itemNo] / QMag;
            Qy = QuatY[itemNo] / QMag;
            Qz = QuatZ[itemNo] / QMag;

            Transform3DGroup xformGroup1 = new Transform3DGroup(); 
            
            ScaleTransform3D scale3D;
            scale3D = new ScaleTransform3D(.00018, .00018, .00018, 0.0, 0.0, 0.0);
            xformGroup1.Children.Add(scale3D);

            TranslateTransform3D translate = new TranslateTransform3D();
            translate.OffsetZ = -.075;
            xformGroup1.Children.Add(translate);

            RotateTransform3D myRotateTransform3D_1 = new RotateTransform3D();
            AxisAngleRotation3D myAngleRotation3D= new AxisAngleRotation3D();

            myAngleRotation3D.Axis = new Vector3D(1, 0.0, 0);
            myAngleRotation3D.Angle = -90 ;
            myRotateTransform3D_1.Rotation = myAngleRotation3D;
            xformGroup1.Children.Add(myRotateTransform3D_1);

            // The recorded Y and Z components are swapped when passed to Quaternion(x, y, z, w).
            Quaternion q = new Quaternion(Qx, Qz, Qy, Qw);
            QuaternionRotation3D qrot = new QuaternionRotation3D(q);
            RotateTransform3D myRotateTransform3D_2 = new RotateTransform3D();
            myRotateTransform3D_2.Rotation = qrot;

            xformGroup1.Children.Add(myRotateTransform3D_2);

            RocketModel.Transform = xformGroup1;

        }
        /// <summary>
        /// Fires both for user moves and when the playback loop writes the bar; while playing it
        /// only syncs the index. When stopped it takes the bar value, then steps forward before
        /// drawing, so dragging to row 100 before the switch row at low rate draws row 105.
        /// </summary>
        void scrollIndexValueChanged(object sender, RoutedEventArgs e)
        {

            if (scrollIndex.Value != DisplayIndex)
                DisplayIndex = (Int32)scrollIndex.Value;

            if (DisplayFWD == false)
            {
                SampleDecimation = 5;
                if ((DisplayIndex > TimeSwitchIndex) || (rbtnfullSampleRate.IsChecked == true))
                    SampleDecimation = 1;

                DisplayIndex += SampleDecimation;

                SetApogeeFlag(DisplayIndex);

                WriteDisplay(DisplayIndex);
                ApplyQuaternion(DisplayIndex);
                WriteStatusDisplay(DisplayIndex);
            }

        }

        /// <summary>
        /// Scroll fires only on user interaction; in real-time playback the clock restarts at the
        /// current row so elapsed time is counted from the scrub point.
        /// </summary>
        void scrollIndexUserScroll(object sender, RoutedEventArgs e)
        {

            if (DisplayFWD == true)
            {
                if (RealTimeDisplay == true)
                {
                    InitRealTimeStart(DisplayIndex);
                }
            }


        }
        void scrollSpeedValueChanged(object sender, RoutedEventArgs e)
        {
            // Inverts the bar so its right end gives the shortest delay: value 10 gives 500 ms,
            // value 500 gives 10 ms.
            msecDelay = (Int32)(scrollSpeed.Maximum + scrollSpeed.Minimum - scrollSpeed.Value);
        }


        /// <summary>
        /// Each await yields to the UI thread, so the stop, scroll and rate handlers run between
        /// steps on the same thread without locking; the loop ends when DisplayFWD clears or the
        /// index reaches RowCount - 5, and Start while it runs only resumes it.
        /// </summary>
        async void btnStartClick(object sender, RoutedEventArgs e)
        {
            InitRealTimeStart(DisplayIndex);
            DisplayFWD = true;
            if (PlaybackRunning == true)
                return;
            PlaybackRunning = true;
            
            while (DisplayFWD && (DisplayIndex < (RowCount - 5)))
            {

                // The delay comes before each step, so even the first step waits.
                await Task.Delay(msecDelay);
                if (DisplayFWD == false)
                    break;

                if(RealTimeDisplay == true)
                {
                    // After the switch row, real-time mode steps one row per pass instead of
                    // following the clock.
                    if(DisplayIndex> TimeSwitchIndex)
                    {                  
                            SampleDecimation = 1;
                            DisplayIndex += SampleDecimation;                        
                    }                               
                    else
                    {
                        // Before it, the index follows the clock: starting at row 0, 250 ms
                        // elapsed gives row 0 + 250 / 10 = 25; SampleDecimation 5 here only
                        // affects the step-size label.
                        SampleDecimation = 5;
                        currentTime_ms = GetCurrentTime_ms();
                        DisplayIndex = GetNextDisplayIndex(currentTime_ms);
                    }
                        
                }
                else
                {
                    // Once set to 1 here it stays 1 until a rate button, rewind or a user scroll
                    // sets it again.
                    if ((DisplayIndex > TimeSwitchIndex) || (rbtnfullSampleRate.IsChecked == true))
                        SampleDecimation = 1;

                    DisplayIndex += SampleDecimation;
                }
                
                 
               

                SetApogeeFlag(DisplayIndex);

                WriteDisplay(DisplayIndex);
                ApplyQuaternion(DisplayIndex);
                WriteStatusDisplay(DisplayIndex);

                // Writing the bar raises scrollIndexValueChanged, which does nothing further while
                // DisplayFWD is true.
                scrollIndex.Value = DisplayIndex;
            }
            PlaybackRunning = false;
            DisplayFWD = false;
        }


        void btnStopClick(object sender, RoutedEventArgs e)
        {

            // Only clears the flag; a step already waiting on its delay ends the loop without
            // drawing.
            DisplayFWD = false;

            
        }
        void btnRwndClick(object sender, RoutedEventArgs e)
        {
            DisplayFWD = false;
            DisplayIndex = 0;
            // If the bar was elsewhere, this raises scrollIndexValueChanged while stopped, which
            // steps DisplayIndex forward by the decimation, so the text below shows that row, e.g.
            // row 5 at low rate.
            scrollIndex.Value = 0;
            SampleDecimation = 5;
            if (rbtnfullSampleRate.IsChecked == true)
                SampleDecimation = 1;

            // Only text is redrawn; the model pose and event labels keep their last state.
            WriteFlightInfo();
            WriteDisplay(DisplayIndex);

        }

        /// <summary>
        /// Ties wall-clock zero to the given row for GetNextDisplayIndex.
        /// </summary>
        void InitRealTimeStart(Int32 itemNo)
        {
            StartTime = DateTime.Now;
            startTimeIndex = itemNo;
        }
        Int32 GetCurrentTime_ms()
        {
            CurrentTime = DateTime.Now;
            TimeSpan Tdiff = CurrentTime - StartTime;
            // Builds elapsed milliseconds from the span's components: 1 minute 2.5 seconds gives
            // 500 + 2000 + 60000 = 62500.
            return (Tdiff.Milliseconds + 1000 * Tdiff.Seconds + 60000 * Tdiff.Minutes);
        }

        Int32 GetNextDisplayIndex(Int32 cTimems)
        {
            // Integer division drops partial rows: 25 ms at 10 ms per row gives 2 rows past the
            // start.
            return startTimeIndex + cTimems / simTimeInc_ms;
        }

        /// <summary>
        /// The dialog opens in a folder under the user's Documents; the load-and-reset steps match
        /// ParameterStartUp, but the open button stays enabled so another file can replace the
        /// current one.
        /// </summary>
        void btnGetDataClick(object sender, RoutedEventArgs e)
        {
            string filePath = string.Empty;

            string sFileLocation = Environment.GetFolderPath(Environment.SpecialFolder.Personal)+"\\TelemetryPro\\FlightData";
            var openFileDialog = new OpenFileDialog();
            openFileDialog.InitialDirectory = sFileLocation ;
            openFileDialog.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
            openFileDialog.FilterIndex = 1;
            openFileDialog.RestoreDirectory = true;

            if (openFileDialog.ShowDialog() == true)
            {
                filePath = openFileDialog.FileName;
                ReadFile(filePath);
                ParseCSVData();

                if (UsableFileFormat == true)
                {
                    scrollIndex.Maximum = RowCount - 5;
                    scrollIndex.Minimum = 0;
                    scrollIndex.Value = 0;

                    WriteFlightInfo();
                    EnableUI();

                    DisplayIndex = 0;
                    txtApogee.Content = "";
                    txtLanded.Content = "";
                    txtMotorOn.Content = "";
                    txtMMnChute.Content = "";
                    ApogeeComplete = false;

                    WriteFlightInfo();                    
                    WriteDisplay(DisplayIndex);
                }
                else
                {
                    DisableUI();
                }
            }
        }

        /// <summary>
        /// Hands the delay back to the speed bar, which real-time mode disabled.
        /// </summary>
        void SampleRateIsLow(object sender, RoutedEventArgs e)
        {
            SampleDecimation = 5;
            RealTimeDisplay = false;
            if (UsableFileFormat == true)
            {
                scrollSpeed.IsEnabled = true;
            }
            simspeedlbl.Content = "Simulation Speed";
        }
        void SampleRateIsHigh(object sender, RoutedEventArgs e)
        {
            SampleDecimation = 1;
            RealTimeDisplay = false;
            scrollSpeed.IsEnabled = true;
            simspeedlbl.Content = "Simulation Speed";
        }
        /// <summary>
        /// Pushing the bar to its maximum makes scrollSpeedValueChanged set the delay to 10 ms, so
        /// the loop polls the clock often; if playing, the clock restarts from the current row so
        /// time already played is not counted again.
        /// </summary>
        void SampleRateIsRealTime(object sender, RoutedEventArgs e)
        {
            SampleDecimation = 5;
            msecDelay = (Int32)(scrollSpeed.Minimum);
            scrollSpeed.Value =scrollSpeed.Maximum;
            RealTimeDisplay = true;
            scrollSpeed.IsEnabled = false;
            simspeedlbl.Content = "Simulation Speed control is not active in Real Time Mode";
            if(  DisplayFWD ==true)
            {
                if (RealTimeDisplay == true)
                {
                    InitRealTimeStart(DisplayIndex);
                }
            }
        }

        void backcolorWhite(object sender, RoutedEventArgs e)
        {
            // Restores the brush saved in InitControls, whatever colour the panel started with.
            myDockPanel.Background = BackColor;
        }
        void backcolorBlack(object sender, RoutedEventArgs e)
        {
            myDockPanel.Background = Brushes.Black;
        }

        void backcolorGreen(object sender, RoutedEventArgs e)
        {
            myDockPanel.Background = Brushes.Green;
        }

 
    }
}

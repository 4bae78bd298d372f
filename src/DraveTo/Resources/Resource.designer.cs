// The generated resource table (what the Android build writes as Resource.designer.cs): one
// constant per resource; 0x7fTTEEEE = package 0x7f, type byte TT per kind, entry EEEE from 0.
namespace DraveTo
{
    public partial class Resource
    {
        public partial class Drawable
        {
            public const int runway = 0x7f020000;
        }

        public partial class Mipmap
        {
            public const int icon = 0x7f030000;
        }

        public partial class Layout
        {
            public const int AircraftPurchase = 0x7f040000;
            public const int CreateAirline = 0x7f040001;
            public const int DataSync = 0x7f040002;
            public const int ForgotPassword = 0x7f040003;
            public const int InProgLayout = 0x7f040004;
            public const int ListMessagesTableCell = 0x7f040005;
            public const int Login = 0x7f040006;
            public const int Main = 0x7f040007;
            public const int MyRecruitment = 0x7f040008;
            public const int RecruitListItem = 0x7f040009;
            public const int RecruitPilotModal = 0x7f04000a;
            public const int Register = 0x7f04000b;
            public const int playbook = 0x7f04000c;
            public const int tableRow = 0x7f04000d;
            public const int AirlineReport = 0x7f04000e;
            public const int SetFlightTime = 0x7f040043;
        }

        public partial class Raw
        {
            public const int FAKeepSeatbeltFastened = 0x7f050000;
            public const int PrepareForDescent = 0x7f050001;
            public const int PrepareForLanding = 0x7f050002;
            public const int SafetyCheckWelcome = 0x7f050003;
            public const int SafetyWelcome = 0x7f050004;
            public const int V1VolumeOn = 0x7f050005;
            public const int VRVolumeOn = 0x7f050006;
        }

        public partial class Id
        {
            public const int TextView01 = 0x7f0c0000;
            public const int avgRating = 0x7f0c0001;
            public const int avgRatingText = 0x7f0c0002;
            public const int barView = 0x7f0c0003;
            public const int barView2 = 0x7f0c0004;
            public const int btAirlineName = 0x7f0c0005;
            public const int btBuyNew = 0x7f0c0006;
            public const int btBuyUsed = 0x7f0c0007;
            public const int btEasy = 0x7f0c0008;
            public const int btEnter1 = 0x7f0c0009;
            public const int btEnter2 = 0x7f0c000a;
            public const int btEnter3 = 0x7f0c000b;
            public const int btEnter4 = 0x7f0c000c;
            public const int btForgot = 0x7f0c000d;
            public const int btHard = 0x7f0c000e;
            public const int btMedium = 0x7f0c000f;
            public const int btRegister = 0x7f0c0010;
            public const int btRequestHandle1 = 0x7f0c0011;
            public const int btRequestHandle2 = 0x7f0c0012;
            public const int btRequestHandle3 = 0x7f0c0013;
            public const int btResetPass = 0x7f0c0014;
            public const int btSelect = 0x7f0c0015;
            public const int btSell = 0x7f0c0016;
            public const int btSignIn = 0x7f0c0017;
            public const int btSignout = 0x7f0c0018;
            public const int btUser = 0x7f0c0019;
            public const int btnAccept = 0x7f0c001a;
            public const int btnMessage = 0x7f0c001b;
            public const int btnOK = 0x7f0c001c;
            public const int btnReject = 0x7f0c001d;
            public const int buttonAccount = 0x7f0c001e;
            public const int buttonAnnouncements = 0x7f0c001f;
            public const int buttonBack = 0x7f0c0020;
            public const int buttonHelp = 0x7f0c0021;
            public const int buttonPlayNow = 0x7f0c0022;
            public const int buttonStart = 0x7f0c0023;
            public const int buttonStats = 0x7f0c0024;
            public const int cancelButton = 0x7f0c0025;
            public const int chkRemember = 0x7f0c0026;
            public const int copyright = 0x7f0c0027;
            public const int description = 0x7f0c0028;
            public const int etAirlineName = 0x7f0c0029;
            public const int etFounderName = 0x7f0c002a;
            public const int hire = 0x7f0c002b;
            public const int imPlane = 0x7f0c002c;
            public const int imageMain = 0x7f0c002d;
            public const int imageView1 = 0x7f0c002e;
            public const int layLoader = 0x7f0c002f;
            public const int layoutAirline2Data = 0x7f0c0030;
            public const int layoutAirline3Data = 0x7f0c0031;
            public const int layoutAirline4Data = 0x7f0c0032;
            public const int layoutAirlineData = 0x7f0c0033;
            public const int layoutForm = 0x7f0c0034;
            public const int layoutNoAirline2Data = 0x7f0c0035;
            public const int layoutNoAirline3Data = 0x7f0c0036;
            public const int layoutNoAirline4Data = 0x7f0c0037;
            public const int lbAirlineRating = 0x7f0c0038;
            public const int lbFunds = 0x7f0c0039;
            public const int lbHoursUsed = 0x7f0c003a;
            public const int lbNewPrice = 0x7f0c003b;
            public const int lbOrigHours = 0x7f0c003c;
            public const int lbSeatsBus = 0x7f0c003d;
            public const int lbSeatsEcon = 0x7f0c003e;
            public const int lbSeatsFirst = 0x7f0c003f;
            public const int lbStatus = 0x7f0c0040;
            public const int lbUsedPrice = 0x7f0c0041;
            public const int name = 0x7f0c0042;
            public const int product = 0x7f0c0043;
            public const int prog1CancelFlight = 0x7f0c0044;
            public const int prog1Log = 0x7f0c0045;
            public const int prog1Spinner = 0x7f0c0046;
            public const int prog1Text = 0x7f0c0047;
            public const int prog1Text2 = 0x7f0c0048;
            public const int prog1ViewReport = 0x7f0c0049;
            public const int progressBar = 0x7f0c004a;
            public const int recruitList = 0x7f0c004b;
            public const int recruitSpinner = 0x7f0c004c;
            public const int spinner = 0x7f0c004d;
            public const int spinnerView = 0x7f0c004e;
            public const int tab1Button = 0x7f0c004f;
            public const int tab1Container = 0x7f0c0050;
            public const int tab2Button = 0x7f0c0051;
            public const int tab2Container = 0x7f0c0052;
            public const int tab3Button = 0x7f0c0053;
            public const int tableDetail = 0x7f0c0054;
            public const int tableMessagesList = 0x7f0c0055;
            public const int tableMessagesList2 = 0x7f0c0056;
            public const int tablePlanes = 0x7f0c0057;
            public const int tableTitle = 0x7f0c0058;
            public const int tableVal = 0x7f0c0059;
            public const int tbBusiness = 0x7f0c005a;
            public const int tbChoosePlane = 0x7f0c005b;
            public const int tbConfirmEmail = 0x7f0c005c;
            public const int tbConfirmPassword = 0x7f0c005d;
            public const int tbEconomy = 0x7f0c005e;
            public const int tbEmail = 0x7f0c005f;
            public const int tbFirst = 0x7f0c0060;
            public const int tbNewPrice = 0x7f0c0061;
            public const int tbPassword = 0x7f0c0062;
            public const int tbUsedPrice = 0x7f0c0063;
            public const int background = 0x7f0c0064;
            public const int lbTitle = 0x7f0c0065;
            public const int tbUsername = 0x7f0c0066;
            public const int textSyncProgress = 0x7f0c0067;
            public const int textViewAirlineName = 0x7f0c0068;
            public const int textViewFounderName = 0x7f0c0069;
            public const int title = 0x7f0c006a;
            public const int titleBar = 0x7f0c006b;
            public const int title_view = 0x7f0c006c;
            public const int tvAirlineName1 = 0x7f0c006d;
            public const int tvAirlineName2 = 0x7f0c006e;
            public const int tvAirlineName3 = 0x7f0c006f;
            public const int tvAirlineName4 = 0x7f0c0070;
            public const int tvAirlinesTitle = 0x7f0c0071;
            public const int tvFormationDate1 = 0x7f0c0072;
            public const int tvFormationDate2 = 0x7f0c0073;
            public const int tvFormationDate3 = 0x7f0c0074;
            public const int tvFormationDate4 = 0x7f0c0075;
            public const int tvFounderName1 = 0x7f0c0076;
            public const int tvFounderName2 = 0x7f0c0077;
            public const int tvFounderName3 = 0x7f0c0078;
            public const int tvFounderName4 = 0x7f0c0079;
            public const int tvRequestHandle = 0x7f0c007a;
            public const int tvTitle = 0x7f0c007b;
            public const int txtAircraft = 0x7f0c007c;
            public const int txtCompanyName = 0x7f0c007d;
            public const int txtHStats = 0x7f0c007e;
            public const int txtLabel = 0x7f0c007f;
            public const int txtNameCell1 = 0x7f0c0080;
            public const int txtRating = 0x7f0c0081;
            public const int userFlights = 0x7f0c0082;
            public const int btBack = 0x7f0c0083;
            public const int view = 0x7f0c0084;
            public const int vxv_table_bar1 = 0x7f0c0085;
            public const int vxv_table_bar1_active = 0x7f0c0086;
            public const int vxv_table_bar2 = 0x7f0c0087;
            public const int vxv_table_bar2_active = 0x7f0c0088;
            public const int vxv_table_bar3 = 0x7f0c0089;
            public const int vxv_table_bar3_active = 0x7f0c008a;
            public const int vxv_table_bar4 = 0x7f0c008b;
            public const int vxv_table_bar4_active = 0x7f0c008c;
            public const int vxv_table_easy_table = 0x7f0c008d;
            public const int vxv_table_hard_table = 0x7f0c008e;
            public const int vxv_table_load_object = 0x7f0c008f;
            public const int vxv_table_med_table = 0x7f0c0090;
            public const int vxv_table_tabflights = 0x7f0c0091;
            public const int vxv_table_tabincome = 0x7f0c0092;
            public const int vxv_table_tabrating = 0x7f0c0093;
            public const int lbTime = 0x7f0c00a9;
            public const int lbSounds = 0x7f0c0110;
            public const int tbTime = 0x7f0c0125;
            public const int chkPlayMusic = 0x7f0c0126;
            public const int chkPlaySafety = 0x7f0c0127;
            public const int chkPlayVSpeeds = 0x7f0c0128;
            public const int vol = 0x7f0c0129;
            public const int vol2 = 0x7f0c012a;
            public const int btGeneric = 0x7f0c012b;
            public const int btAA = 0x7f0c012c;
            public const int btAeroflot = 0x7f0c012d;
            public const int btAeromexico = 0x7f0c012e;
            public const int btFrance = 0x7f0c012f;
            public const int btANA = 0x7f0c0130;
            public const int btAirNewzealand = 0x7f0c0131;
            public const int btAvianca = 0x7f0c0132;
            public const int btBA = 0x7f0c0133;
            public const int btCanada = 0x7f0c0134;
            public const int btCathay = 0x7f0c0135;
            public const int btDelta = 0x7f0c0136;
            public const int btEasyjet = 0x7f0c0137;
            public const int btEmirates = 0x7f0c0138;
            public const int btEtihad = 0x7f0c0139;
            public const int btGaruda = 0x7f0c013a;
            public const int btKLM = 0x7f0c013b;
            public const int btKorean = 0x7f0c013c;
            public const int btLufthansa = 0x7f0c013d;
            public const int btMalaysia = 0x7f0c013e;
            public const int btPhilippine = 0x7f0c013f;
            public const int btPIA = 0x7f0c0140;
            public const int btQantas = 0x7f0c0141;
            public const int btQatar = 0x7f0c0142;
            public const int btRyanair = 0x7f0c0143;
            public const int btSingapore = 0x7f0c0144;
            public const int btThai = 0x7f0c0145;
            public const int btTurkish = 0x7f0c0146;
            public const int btUnited = 0x7f0c0147;
            public const int btStart = 0x7f0c0148;
            public const int lbAirlineName = 0x7f0c0149;
            public const int lbFlights = 0x7f0c014a;
            public const int lbIncome = 0x7f0c014b;
            public const int lbAverageScore = 0x7f0c014c;
        }
    }
}

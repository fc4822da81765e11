/*
 * Shows a contact state for each lead. An array holds one EcgLeadStatus per lead index, and
 * callers change it through either setNoContact overload. Each overload then calls UpdateDisplay,
 * which recolours the named shapes and reports each one to Overlay. The bitmask overload rewrites
 * all thirteen entries at once, while the indexed overload changes only one. A bitmask call
 * therefore overwrites any warning set earlier by index. Two flags grey out non-normal shapes:
 * CheckRL50Off covers RA, LA, LL and V1 to V6, and CheckRIGOn covers F1 to F3. The constructor
 * picks the light or dark lead images once.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ballib;
using CommonLibs;

namespace ECG
{
    /// <summary>
    /// LeadStatusControl.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class LeadStatusControl : System.Windows.Controls.UserControl
    {

        /// <summary>
        /// One status per lead index, read and written through (int)LeadConstants casts. The
        /// initializer lists thirteen values against a size of MAX_LEAD, and C# only compiles that
        /// when the two agree, so MAX_LEAD is 13. Every entry starts as Lead_Unknow, which
        /// UpdateDisplay draws with DisableBrush until a setNoContact call replaces it.
        /// </summary>
        EcgLeadStatus[] LeadStat = new EcgLeadStatus[(int)LeadConstants.MAX_LEAD] { EcgLeadStatus.Lead_Unknow, EcgLeadStatus.Lead_Unknow, EcgLeadStatus.Lead_Unknow, EcgLeadStatus.Lead_Unknow, EcgLeadStatus.Lead_Unknow, EcgLeadStatus.Lead_Unknow,
                                                                                      EcgLeadStatus.Lead_Unknow, EcgLeadStatus.Lead_Unknow, EcgLeadStatus.Lead_Unknow, EcgLeadStatus.Lead_Unknow, EcgLeadStatus.Lead_Unknow, EcgLeadStatus.Lead_Unknow,EcgLeadStatus.Lead_Unknow};
        public LeadStatusControl()
        {
            // InitializeComponent builds the XAML part of the control: the named shapes and
            // Overlay that UpdateDisplay writes to. It must run before anything else here touches
            // them.
            InitializeComponent();
            // Set before any status arrives, so F1, F2 and F3 show DisableBrush for every
            // non-normal state until a caller sets CheckRIGOn to false. CheckRL50Off keeps its
            // default of false, so the other shapes start out coloured.
            CheckRIGOn = true;
            // Exactly one theme method runs per instance. Both add the same two keys, and
            // Resources.Add refuses a key that is already present, so calling a second theme
            // method on the same instance would fail.
            if (Utils.IsDarkMode())
                SetDarkTheme();
            else
                SetWhiteTheme();
        }

        private void SetWhiteTheme()
        {

            // Registers the light-theme lead images under two fixed keys from the White folder of
            // the ECG assembly's resources; the warning key gets the Lead_disable image.
            Resources.Add("Lead_normalsource", new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/Lead_normal.png"));
            Resources.Add("Lead_warnningsource", new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/Lead_disable.png"));            
        }

        /// <summary>
        /// Dark counterpart of SetWhiteTheme: it uses the same two keys but takes the images from
        /// the Black folder, so anything bound to the keys switches with the theme.
        /// </summary>
        private void SetDarkTheme()
        {
            Resources.Add("Lead_normalsource", new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/Lead_normal.png"));
            Resources.Add("Lead_warnningsource", new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/Lead_disable.png"));
        }

        /// <summary>
        /// Decodes a bitmask with one bit per lead: a set bit marks that lead Lead_ovserve, a clear
        /// bit marks it Lead_normal, and bits above 0x1000 are ignored. For example, 0x0105 sets RA
        /// (0x0001), V1 (0x0004) and LA (0x0100) to Lead_ovserve and the other ten leads to
        /// Lead_normal. All thirteen entries are written on every call, so no state from an earlier
        /// call survives, including a Lead_warnning set through the other overload.
        /// </summary>
        public void setNoContact(int nContactable)
        {
            // Bits run RA, RL, V1 to V6, LA, LL, F1 to F3 from 0x0001 upward. This order differs
            // from the order of the switches in UpdateDisplay, so match leads by name, not by
            // position.
            if ((nContactable & 0x0001) > 0)
                LeadStat[(int)LeadConstants.RA] = EcgLeadStatus.Lead_ovserve;
            else
                LeadStat[(int)LeadConstants.RA] = EcgLeadStatus.Lead_normal;

            if ((nContactable & 0x0002) > 0)
                LeadStat[(int)LeadConstants.RL] = EcgLeadStatus.Lead_ovserve;
            else
                LeadStat[(int)LeadConstants.RL] = EcgLeadStatus.Lead_normal;

            // The chest leads take six consecutive bits, 0x0004 through 0x0080, one per V index.
            if ((nContactable & 0x0004) > 0)
                LeadStat[(int)LeadConstants.V1] = EcgLeadStatus.Lead_ovserve;
            else
                LeadStat[(int)LeadConstants.V1] = EcgLeadStatus.Lead_normal;

            if ((nContactable & 0x0008) > 0)
                LeadStat[(int)LeadConstants.V2] = EcgLeadStatus.Lead_ovserve;
            else
                LeadStat[(int)LeadConstants.V2] = EcgLeadStatus.Lead_normal;

            if ((nContactable & 0x0010) > 0)
                LeadStat[(int)LeadConstants.V3] = EcgLeadStatus.Lead_ovserve;
            else
                LeadStat[(int)LeadConstants.V3] = EcgLeadStatus.Lead_normal;

            if ((nContactable & 0x0020) > 0)
                LeadStat[(int)LeadConstants.V4] = EcgLeadStatus.Lead_ovserve;
            else
                LeadStat[(int)LeadConstants.V4] = EcgLeadStatus.Lead_normal;

            if ((nContactable & 0x0040) > 0)
                LeadStat[(int)LeadConstants.V5] = EcgLeadStatus.Lead_ovserve;
            else
                LeadStat[(int)LeadConstants.V5] = EcgLeadStatus.Lead_normal;

            if ((nContactable & 0x0080) > 0)
                LeadStat[(int)LeadConstants.V6] = EcgLeadStatus.Lead_ovserve;
            else
                LeadStat[(int)LeadConstants.V6] = EcgLeadStatus.Lead_normal;

            // LA and LL come after the chest leads, on bits 0x0100 and 0x0200, not next to RA.
            if ((nContactable & 0x0100) > 0)
                LeadStat[(int)LeadConstants.LA] = EcgLeadStatus.Lead_ovserve;
            else
                LeadStat[(int)LeadConstants.LA] = EcgLeadStatus.Lead_normal;

            if ((nContactable & 0x0200) > 0)
                LeadStat[(int)LeadConstants.LL] = EcgLeadStatus.Lead_ovserve;
            else
                LeadStat[(int)LeadConstants.LL] = EcgLeadStatus.Lead_normal;

            // The F leads use the top three bits, 0x0400 to 0x1000; their colour is gated by
            // CheckRIGOn rather than CheckRL50Off.
            if ((nContactable & 0x0400) > 0)
                LeadStat[(int)LeadConstants.F1] = EcgLeadStatus.Lead_ovserve;
            else
                LeadStat[(int)LeadConstants.F1] = EcgLeadStatus.Lead_normal;

            if ((nContactable & 0x0800) > 0)
                LeadStat[(int)LeadConstants.F2] = EcgLeadStatus.Lead_ovserve;
            else
                LeadStat[(int)LeadConstants.F2] = EcgLeadStatus.Lead_normal;

            if ((nContactable & 0x1000) > 0)
                LeadStat[(int)LeadConstants.F3] = EcgLeadStatus.Lead_ovserve;
            else
                LeadStat[(int)LeadConstants.F3] = EcgLeadStatus.Lead_normal;


            // The display is refreshed once, after the whole array is written, so the shapes never
            // show a mix of old and new bits.
            UpdateDisplay();
        }

        /// <summary>
        /// Sets one lead by index: true gives Lead_warnning (red) and false gives Lead_normal
        /// (green); Lead_ovserve is never produced here. nLeadNo is used directly as the array
        /// index, so it must be 0 to 12; any other value throws IndexOutOfRangeException before the
        /// display is touched. The other twelve entries keep their current state.
        /// </summary>
        public void setNoContact(int nLeadNo, bool bStatus)
        {
            if (bStatus == true)
            {
                LeadStat[nLeadNo] = EcgLeadStatus.Lead_warnning; // red
            }
            else
            {
                LeadStat[nLeadNo] = EcgLeadStatus.Lead_normal;  // green
            }

            // Redraws every shape, not just the one that changed, so a flag changed since the last
            // redraw also takes effect now.
            UpdateDisplay();
        }

        /// <summary>
        /// Maps each stored status to a shape's Fill and Tag and to an Overlay.Change_Status call
        /// keyed by the shape's Uid, in the fixed order RA, LA, LL, V1 to V6, F1 to F3.
        /// Lead_ovserve gives DarkOrange with Tag Lead_normal, and Lead_warnning gives Red with Tag
        /// Lead_warnning. Lead_Unknow gives DisableBrush with Tag Lead_Unknow, and any other value
        /// gives UsableBrush with Tag Lead_normal. Overlay gets true for the first three states and
        /// false otherwise.
        /// </summary>
        private void UpdateDisplay()
        {

            // RA block; the eleven blocks after it repeat the same four cases for their own shape.
            switch(LeadStat[(int)LeadConstants.RA])
            {
                case EcgLeadStatus.Lead_ovserve:
                    // Overlay is told the shape is not normal even though the Tag written next
                    // says Lead_normal.
                    Overlay.Change_Status(RA.Uid, true);
                    // An observed lead is tagged Lead_normal, so code that reads Tag sees it the
                    // same as a normal lead; only Fill and the Overlay flag set it apart.
                    RA.Tag = EcgLeadStatus.Lead_normal;
                    // With CheckRL50Off set, the shape is greyed rather than orange, but Overlay
                    // still receives true and Tag is unchanged, so only the colour is suppressed.
                    if(CheckRL50Off)
                    { 
                        // FindResource looks in this control's resources, then up the element tree
                        // and in application resources, and throws if the key is found nowhere.
                        RA.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    {
                        RA.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.DarkOrange;
                    }
                    break;

                case EcgLeadStatus.Lead_warnning:
                    // Unlike the observed case, a warning keeps its own status in Tag.
                    Overlay.Change_Status(RA.Uid, true);
                    RA.Tag = EcgLeadStatus.Lead_warnning;
                    // Same gate as above: CheckRL50Off turns the red fill into DisableBrush.
                    if (CheckRL50Off)
                    { 
                        RA.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    {
                        RA.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.Red;
                    }
                    break;

                // Reached only by the initial array value, since neither setNoContact overload
                // writes Lead_Unknow.
                case EcgLeadStatus.Lead_Unknow:
                    Overlay.Change_Status(RA.Uid, true);
                    RA.Tag = EcgLeadStatus.Lead_Unknow;
                    // Both branches pick DisableBrush, so for an unknown lead the flag changes
                    // nothing visible; Tag still records Lead_Unknow.
                    if (CheckRL50Off)
                    { 
                        RA.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    { 
                        RA.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    break;

                // Reached by Lead_normal and by any value not listed above. It is the only case
                // that passes false to Overlay and the only one using UsableBrush, and no flag is
                // checked here.
                default:
                    Overlay.Change_Status(RA.Uid, false);
                    RA.Tag = EcgLeadStatus.Lead_normal;
                    RA.Fill = (System.Windows.Media.Brush)FindResource("UsableBrush");
                    break;
            }
            

            // LA uses the same mapping as RA and is gated by CheckRL50Off as well.
            switch (LeadStat[(int)LeadConstants.LA])
            {
                case EcgLeadStatus.Lead_ovserve:
                    Overlay.Change_Status(LA.Uid, true);
                    // Tag is set to Lead_normal here too, as for RA.
                    LA.Tag = EcgLeadStatus.Lead_normal;
                    if (CheckRL50Off)
                    { 
                        LA.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    { 
                        LA.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.DarkOrange;
                    }
                    break;

                case EcgLeadStatus.Lead_warnning:
                    Overlay.Change_Status(LA.Uid, true);
                    LA.Tag = EcgLeadStatus.Lead_warnning;
                    if (CheckRL50Off)
                    { 
                        LA.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    {
                        LA.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.Red;
                    }
                    break;

                case EcgLeadStatus.Lead_Unknow:
                    Overlay.Change_Status(LA.Uid, true);
                    LA.Tag = EcgLeadStatus.Lead_Unknow;
                    if (CheckRL50Off)
                    {
                        LA.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    {
                        LA.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    break;

                default:
                    Overlay.Change_Status(LA.Uid, false);
                    LA.Tag = EcgLeadStatus.Lead_normal;
                    LA.Fill = (System.Windows.Media.Brush)FindResource("UsableBrush");
                    break;
            }

            // LL uses the same mapping and the same CheckRL50Off gate.
            switch (LeadStat[(int)LeadConstants.LL])
            {
                case EcgLeadStatus.Lead_ovserve:
                    Overlay.Change_Status(LL.Uid, true);
                    LL.Tag = EcgLeadStatus.Lead_normal;
                    if (CheckRL50Off)
                    { 
                        LL.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    { 
                        LL.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.DarkOrange;
                    }
                    break;

                case EcgLeadStatus.Lead_warnning:
                    Overlay.Change_Status(LL.Uid, true);
                    LL.Tag = EcgLeadStatus.Lead_warnning;
                    if (CheckRL50Off)
                    { 
                        LL.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    {
                        LL.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.Red;
                    }
                    break;

                case EcgLeadStatus.Lead_Unknow:
                    Overlay.Change_Status(LL.Uid, true);
                    LL.Tag = EcgLeadStatus.Lead_Unknow;
                    if (CheckRL50Off)
                    { 
                        LL.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    { 
                        LL.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    break;

                default:
                    Overlay.Change_Status(LL.Uid, false);
                    LL.Tag = EcgLeadStatus.Lead_normal;
                    LL.Fill = (System.Windows.Media.Brush)FindResource("UsableBrush");
                    break;
            }

            // The chest shapes V1 to V6 repeat the RA mapping; their gate is still CheckRL50Off,
            // not a flag of their own.
            switch (LeadStat[(int)LeadConstants.V1])
            {
                case EcgLeadStatus.Lead_ovserve:
                    Overlay.Change_Status(V1.Uid, true);
                    V1.Tag = EcgLeadStatus.Lead_normal;
                    // When CheckRL50Off is true, all nine shapes from RA to V6 grey out together
                    // for any non-normal state.
                    if (CheckRL50Off)
                    { 
                        V1.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    { 
                        V1.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.DarkOrange;
                    }
                    break;

                case EcgLeadStatus.Lead_warnning:
                    Overlay.Change_Status(V1.Uid, true);
                    V1.Tag = EcgLeadStatus.Lead_warnning;
                    if (CheckRL50Off)
                    { 
                        V1.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    {
                        V1.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.Red;
                    }
                    break;

                case EcgLeadStatus.Lead_Unknow:
                    Overlay.Change_Status(V1.Uid, true);
                    V1.Tag = EcgLeadStatus.Lead_Unknow;
                    if (CheckRL50Off)
                    { 
                        V1.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    {
                        V1.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    break;

                default:
                    Overlay.Change_Status(V1.Uid, false);
                    V1.Tag = EcgLeadStatus.Lead_normal;
                    V1.Fill = (System.Windows.Media.Brush)FindResource("UsableBrush");
                    break;
            }

            // V2 uses the same mapping as V1.
            switch (LeadStat[(int)LeadConstants.V2])
            {
                case EcgLeadStatus.Lead_ovserve:
                    Overlay.Change_Status(V2.Uid, true);
                    V2.Tag = EcgLeadStatus.Lead_normal;
                    if (CheckRL50Off)
                    { 
                        V2.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    { 
                        V2.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.DarkOrange;
                    }
                    break;

                case EcgLeadStatus.Lead_warnning:
                    Overlay.Change_Status(V2.Uid, true);
                    V2.Tag = EcgLeadStatus.Lead_warnning;
                    if (CheckRL50Off)
                    {  
                        V2.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    {
                        V2.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.Red;
                    }
                    break;

                case EcgLeadStatus.Lead_Unknow:
                    Overlay.Change_Status(V2.Uid, true);
                    V2.Tag = EcgLeadStatus.Lead_Unknow;
                    if (CheckRL50Off)
                    { 
                        V2.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    {
                        V2.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    break;

                default:
                    Overlay.Change_Status(V2.Uid, false);
                    V2.Tag = EcgLeadStatus.Lead_normal;
                    V2.Fill = (System.Windows.Media.Brush)FindResource("UsableBrush");
                    break;
            }

            // V3 uses the same mapping as V1.
            switch (LeadStat[(int)LeadConstants.V3])
            {
                case EcgLeadStatus.Lead_ovserve:
                    Overlay.Change_Status(V3.Uid, true);
                    V3.Tag = EcgLeadStatus.Lead_normal;
                    if (CheckRL50Off)
                    { 
                        V3.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    { 
                        V3.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.DarkOrange;
                    }
                    break;

                case EcgLeadStatus.Lead_warnning:
                    Overlay.Change_Status(V3.Uid, true);
                    V3.Tag = EcgLeadStatus.Lead_warnning;
                    if (CheckRL50Off)
                    { 
                        V3.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    {
                        V3.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.Red;
                    }
                    break;

                case EcgLeadStatus.Lead_Unknow:
                    Overlay.Change_Status(V3.Uid, true);
                    V3.Tag = EcgLeadStatus.Lead_Unknow;
                    if (CheckRL50Off)
                    { 
                        V3.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    {
                        V3.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    break;

                default:
                    Overlay.Change_Status(V3.Uid, false);
                    V3.Tag = EcgLeadStatus.Lead_normal;
                    V3.Fill = (System.Windows.Media.Brush)FindResource("UsableBrush");
                    break;
            }

            // V4 uses the same mapping as V1.
            switch (LeadStat[(int)LeadConstants.V4])
            {
                case EcgLeadStatus.Lead_ovserve:
                    Overlay.Change_Status(V4.Uid, true);
                    V4.Tag = EcgLeadStatus.Lead_normal;
                    if (CheckRL50Off)
                    { 
                        V4.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    { 
                        V4.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.DarkOrange;
                    }
                    break;

                case EcgLeadStatus.Lead_warnning:
                    Overlay.Change_Status(V4.Uid, true);
                    V4.Tag = EcgLeadStatus.Lead_warnning;
                    if (CheckRL50Off)
                    { 
                        V4.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    {
                        V4.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.Red;
                    }
                    break;

                case EcgLeadStatus.Lead_Unknow:
                    Overlay.Change_Status(V4.Uid, true);
                    V4.Tag = EcgLeadStatus.Lead_Unknow;
                    if (CheckRL50Off)
                    { 
                        V4.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    {
                        V4.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    break;

                default:
                    Overlay.Change_Status(V4.Uid, false);
                    V4.Tag = EcgLeadStatus.Lead_normal;
                    V4.Fill = (System.Windows.Media.Brush)FindResource("UsableBrush");
                    break;
            }

            // V5 uses the same mapping as V1.
            switch (LeadStat[(int)LeadConstants.V5])
            {
                case EcgLeadStatus.Lead_ovserve:
                    Overlay.Change_Status(V5.Uid, true);
                    V5.Tag = EcgLeadStatus.Lead_normal;
                    if (CheckRL50Off)
                    { 
                        V5.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    { 
                        V5.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.DarkOrange;
                    }
                    break;

                case EcgLeadStatus.Lead_warnning:
                    Overlay.Change_Status(V5.Uid, true);
                    V5.Tag = EcgLeadStatus.Lead_warnning;
                    if (CheckRL50Off)
                    { 
                        V5.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    {
                        V5.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.Red;
                    }
                    break;

                case EcgLeadStatus.Lead_Unknow:
                    Overlay.Change_Status(V5.Uid, true);
                    V5.Tag = EcgLeadStatus.Lead_Unknow;
                    if (CheckRL50Off)
                    { 
                        V5.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    {
                        V5.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    break;

                default:
                    Overlay.Change_Status(V5.Uid, false);
                    V5.Tag = EcgLeadStatus.Lead_normal;
                    V5.Fill = (System.Windows.Media.Brush)FindResource("UsableBrush");
                    break;
            }

            // V6 is the last shape under CheckRL50Off.
            switch (LeadStat[(int)LeadConstants.V6])
            {
                case EcgLeadStatus.Lead_ovserve:
                    Overlay.Change_Status(V6.Uid, true);
                    V6.Tag = EcgLeadStatus.Lead_normal;
                    if (CheckRL50Off)
                    {  
                        V6.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush"); ;
                    }
                    else
                    {
                        V6.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.DarkOrange;
                    }
                    break;

                case EcgLeadStatus.Lead_warnning:
                    Overlay.Change_Status(V6.Uid, true);
                    V6.Tag = EcgLeadStatus.Lead_warnning;
                    if (CheckRL50Off)
                    {
                        V6.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush"); ;
                    }
                    else
                    {
                        V6.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.Red;
                    }
                    break;

                case EcgLeadStatus.Lead_Unknow:
                    Overlay.Change_Status(V6.Uid, true);
                    V6.Tag = EcgLeadStatus.Lead_Unknow;
                    if (CheckRL50Off)
                    { 
                        V6.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush"); ;
                    }
                    else
                    {
                        V6.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    break;

                default:
                    Overlay.Change_Status(V6.Uid, false);
                    V6.Tag = EcgLeadStatus.Lead_normal;
                    V6.Fill = (System.Windows.Media.Brush)FindResource("UsableBrush");
                    break;
            }
            // From F1 on, CheckRIGOn replaces CheckRL50Off as the gate. Because the constructor
            // sets CheckRIGOn to true, an observed or warning F lead shows DisableBrush rather
            // than orange or red unless a caller sets the flag to false.
            switch (LeadStat[(int)LeadConstants.F1])
            {
                case EcgLeadStatus.Lead_ovserve:
                    Overlay.Change_Status(F1.Uid, true);
                    F1.Tag = EcgLeadStatus.Lead_normal;
                    // With CheckRIGOn still true from construction, this branch is the one taken
                    // by default.
                    if (CheckRIGOn)
                    { 
                        F1.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    {
                        F1.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.DarkOrange;
                    }
                    break;

                case EcgLeadStatus.Lead_warnning:
                    Overlay.Change_Status(F1.Uid, true);
                    F1.Tag = EcgLeadStatus.Lead_warnning;
                    if (CheckRIGOn)
                    { 
                        F1.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    {
                        F1.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.Red;
                    }
                    break;

                case EcgLeadStatus.Lead_Unknow:
                    Overlay.Change_Status(F1.Uid, true);
                    F1.Tag = EcgLeadStatus.Lead_Unknow;
                    if (CheckRIGOn)
                    {
                        F1.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    {
                        F1.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    break;

                default:
                    // A normal F lead shows UsableBrush regardless of CheckRIGOn, so the flag only
                    // greys out the non-normal states.
                    Overlay.Change_Status(F1.Uid, false);
                    F1.Tag = EcgLeadStatus.Lead_normal;
                    F1.Fill = (System.Windows.Media.Brush)FindResource("UsableBrush");
                    break;
            }
            // F2 uses the same mapping and the same CheckRIGOn gate as F1.
            switch (LeadStat[(int)LeadConstants.F2])
            {
                case EcgLeadStatus.Lead_ovserve:
                    Overlay.Change_Status(F2.Uid, true);
                    F2.Tag = EcgLeadStatus.Lead_normal;
                    if (CheckRIGOn)
                    { 
                        F2.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    { 
                        F2.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.DarkOrange;
                    }
                    break;

                case EcgLeadStatus.Lead_warnning:
                    Overlay.Change_Status(F2.Uid, true);
                    F2.Tag = EcgLeadStatus.Lead_warnning;
                    if (CheckRIGOn)
                    {
                        F2.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    {
                        F2.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.Red;
                    }
                    break;

                case EcgLeadStatus.Lead_Unknow:
                    Overlay.Change_Status(F2.Uid, true);
                    F2.Tag = EcgLeadStatus.Lead_Unknow;
                    if (CheckRIGOn)
                    {
                        F2.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    { 
                        F2.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    break;

                default:
                    Overlay.Change_Status(F2.Uid, false);
                    F2.Tag = EcgLeadStatus.Lead_normal;
                    F2.Fill = (System.Windows.Media.Brush)FindResource("UsableBrush");
                    break;
            }
            // F3 is the last shape redrawn, with the same CheckRIGOn gate as F1 and F2.
            switch (LeadStat[(int)LeadConstants.F3])
            {
                case EcgLeadStatus.Lead_ovserve:
                    Overlay.Change_Status(F3.Uid, true);
                    F3.Tag = EcgLeadStatus.Lead_normal;
                    if (CheckRIGOn)
                    {
                        F3.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    {
                        F3.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.DarkOrange;
                    }
                    break;

                case EcgLeadStatus.Lead_warnning:
                    Overlay.Change_Status(F3.Uid, true);
                    F3.Tag = EcgLeadStatus.Lead_warnning;
                    if (CheckRIGOn)
                    { 
                        F3.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    { 
                        F3.Fill = (System.Windows.Media.Brush)System.Windows.Media.Brushes.Red;
                    }
                    break;

                case EcgLeadStatus.Lead_Unknow:
                    Overlay.Change_Status(F3.Uid, true);
                    F3.Tag = EcgLeadStatus.Lead_Unknow;
                    if (CheckRIGOn)
                    { 
                        F3.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    else
                    {
                        F3.Fill = (System.Windows.Media.Brush)FindResource("DisableBrush");
                    }
                    break;

                default:
                    Overlay.Change_Status(F3.Uid, false);
                    F3.Tag = EcgLeadStatus.Lead_normal;
                    F3.Fill = (System.Windows.Media.Brush)FindResource("UsableBrush");
                    break;
            }
        }

        /// <summary>
        /// Gate for RA, LA, LL and V1 to V6: true replaces their orange and red fills with
        /// DisableBrush. Setting it does not redraw, so the new value shows only at the next
        /// setNoContact call.
        /// </summary>
        public bool CheckRL50Off
        {
            get;
            set;
        }

        /// <summary>
        /// Gate for F1, F2 and F3 with the same effect. It starts true from the constructor and,
        /// like CheckRL50Off, applies only at the next UpdateDisplay.
        /// </summary>
        public bool CheckRIGOn
        {
            get;
            set;
        }


    }

}

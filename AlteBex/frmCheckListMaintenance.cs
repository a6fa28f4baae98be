/*
 * The whole page is built in the constructor as a ScrollView holding a StackLayout that holds the
 * Grid. Checklist columns and lines are read through App's SQLiteServices and ordered by the
 * numeric value of Code. Row 0 holds the column headers, column 0 holds each line's name and
 * comment, and cell (0,0) stays empty. Each remaining cell holds a button whose CommandParameter
 * is the key "columnCode.lineCode". That key links the button to the view model's
 * CheckListMaintenanceVals dictionary, which is read when the grid is built and changed on every
 * click, so the checklist state lives in VM_BonSAV rather than in the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlteBex.Service;
using AlteBex.ViewModel;
using Xamarin.Forms;

namespace AlteBex
{
    /// <summary>
    /// Checklist grid: one row per SYMETIX_M2M_CHKLSTLIG line and one column per
    /// SYMETIX_M2M_CHKLSTCOL column. Each cell toggles an entry in the view model's
    /// CheckListMaintenanceVals.
    /// </summary>
    public class frmCheckListMaintenance : ContentPage
    {


        private ScrollView MaScrollView;
        private StackLayout MonStackLayoutPrincipal;

        private Grid LaGrid;



        private AlteBex.ViewModel.VM_BonSAV MonVM_BonSAV;

        private List<Dictionary<string, object>> tbLignes;
        private List<Dictionary<string, object>> tbColumns;

        private App app;
        private SQLiteServices connexionServices;

        public frmCheckListMaintenance(AlteBex.ViewModel.VM_BonSAV pVM_BonSAV)
        {
            // Requires Application.Current to be an App built with the two-argument constructor;
            // otherwise connexionServices is null and the first query throws.
            app = (App)Xamarin.Forms.Application.Current;

            connexionServices = app.connexionServices;
            MonVM_BonSAV = pVM_BonSAV;

            MaScrollView = new ScrollView();
            this.Content = MaScrollView;

            MonStackLayoutPrincipal = new StackLayout() { Margin = new Thickness(15, 30, 15, 15), Orientation = StackOrientation.Vertical };
            MaScrollView.Content = MonStackLayoutPrincipal;


            LaGrid = new Grid { ColumnSpacing = 1, RowSpacing = 1 };
            MonStackLayoutPrincipal.Children.Add(LaGrid);


            var MonStyle = new Style(typeof(ColumnDefinition));

            MonStyle.Setters.Add(new Setter()
            {
                Property = VisualElement.BackgroundColorProperty,
                Value = "#A0A0FF"
            });

            var color = Color.FromHex("D0E0FF");

            // Column 0 has a fixed width of 250 for the line labels, followed by one default-width
            // column per checklist column. With 3 checklist columns, this gives 4 definitions.
            LaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            // Casting Code to INTEGER sorts numerically, so "10" comes after "9" instead of
            // between "1" and "2".
            tbColumns = connexionServices.QueryToListOfDictionary("SELECT Code, Name FROM SYMETIX_M2M_CHKLSTCOL ORDER BY CAST(Code AS INTEGER)");
            foreach (Dictionary<string, object> colonne in tbColumns)
            {
                LaGrid.ColumnDefinitions.Add(new ColumnDefinition());
            }

            

            // Row 0 has a fixed height of 50 for the headers, so line k of tbLignes goes in grid
            // row k+1.
            LaGrid.RowDefinitions.Add(new RowDefinition { Height = 50 });
            tbLignes = connexionServices.QueryToListOfDictionary("SELECT Code, Name, U_Commentaire FROM SYMETIX_M2M_CHKLSTLIG ORDER BY CAST(Code AS INTEGER)");
            foreach (Dictionary<string, object> ligne in tbLignes)
            {
                LaGrid.RowDefinitions.Add(new RowDefinition());
            }


            // Header

            int j = 1;
            // j starts at 1 to leave column 0 for the line labels, keeping the header columns
            // aligned with the button columns built below.
            foreach (Dictionary<String, object> colonne in tbColumns)
            {
                Label MonLabel = new Label { Text = (colonne["Name"]).ToString() };
                MonLabel.BackgroundColor = color;
                MonLabel.VerticalTextAlignment = TextAlignment.Center;
                LaGrid.Children.Add(MonLabel, j, 0);
                j++;

            }


            // Left

            int i = 1;
            foreach (Dictionary<String, object> ligne in tbLignes)
            {
                Label MonLabel = new Label { Text = (ligne["Name"]).ToString() };
                StackLayout MonStack1 = new StackLayout();
                MonStack1.BackgroundColor = color;
                MonStack1.Children.Add(MonLabel);

                // A NULL U_Commentaire comes back as DBNull, whose ToString() is "".
                Label MonLabel2 = new Label { Text = (ligne["U_Commentaire"]).ToString() };
                StackLayout MonStack2 = new StackLayout();
                MonStack2.Children.Add(MonLabel2);

                StackLayout MonStackFinal = new StackLayout() { Orientation = StackOrientation.Vertical };
                MonStackFinal.Children.Add(MonStack1);
                MonStackFinal.Children.Add(MonStack2);
                

                LaGrid.Children.Add(MonStackFinal, 0, i);
                i++;

            }

            // All the rest
            i = 1;
            // This loop uses the same row and column order as the header and label loops, so
            // button (j, i) belongs to header j and label i.
            foreach (Dictionary<String, object> ligne in tbLignes)
            {

                j = 1;
                foreach (Dictionary<String, object> colonne in tbColumns)
                {

                    // The column code comes before the line code: column "2" and line "5" give
                    // "2.5", which is the key looked up in CheckListMaintenanceVals.
                    var myKey = colonne["Code"].ToString() + "." + ligne["Code"].ToString();

                    string s;
                    // Only a stored value of exactly "Y" shows as "X"; a missing key or any other
                    // value shows "_".
                    if ((MonVM_BonSAV.CheckListMaintenanceVals.Keys.Contains(myKey)) && MonVM_BonSAV.CheckListMaintenanceVals[myKey] == "Y")
                    {
                        s = "X";
                    }
                    else
                    {
                        s = "_";
                    }


                    // CommandParameter only carries the key to ButtonClick; no Command is set, and
                    // clicks are handled through the Clicked event.
                    Button myButton = new Button
                    {
                        Text = s,
                        BackgroundColor = Color.White,
                        BorderColor = Color.Black,
                        CommandParameter =  myKey
                    };



                    myButton.Clicked += ButtonClick;

                    LaGrid.Children.Add(myButton, j, i);
                    j++;
                }
                i++;
            }


        }

        /// <summary>
        /// A click toggles on whether the key is present. A present key is removed and shown as
        /// "_", and a missing key is added with "Y" and shown as "X". The Contains check keeps Add
        /// from meeting a duplicate key.
        /// </summary>
        private void ButtonClick(System.Object sender, EventArgs args)
        {
            Button b = (Button)sender;

            var myCommandParameter = b.CommandParameter.ToString();



            if (MonVM_BonSAV.CheckListMaintenanceVals.Keys.Contains(myCommandParameter))
            {
                MonVM_BonSAV.CheckListMaintenanceVals.Remove(myCommandParameter);
                b.Text = "_";

            }
            else
            {
                MonVM_BonSAV.CheckListMaintenanceVals.Add(myCommandParameter, "Y");
                b.Text = "X";
            }
        }


    }
}

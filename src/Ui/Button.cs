using System.Drawing.Drawing2D;

namespace WindowsRepairAssistant.Ui;

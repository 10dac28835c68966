/*
 * Shows payment for one order: a header with the plan name and amount, then either a QR-code panel
 * for the "wechat" method or a browser-checkout panel for any other method. Once the dialog is
 * shown, a timer polls the order status through the controller. Each poll stops the timer while it
 * runs and restarts it afterwards unless the order reached a terminal state or the dialog is
 * closing, so requests never overlap. A cancellation source, cancelled in Dispose, stops pending
 * QR loading and the success delay. A paid order sets DialogResult to OK, which closes the dialog.
 */
using System.Drawing;
using System.Windows.Forms;
using SyleVia.Models;
using SyleVia.Services;

namespace SyleVia.UI
{
    public sealed class PaymentDialog : Form
    {
        /// <summary>
        /// The layout is written in full-size 520x620 coordinates and shrunk by this factor at the
        /// end of the constructor. The final client size is 374x446.
        /// </summary>
        private const float CompactScale = 0.72f;
        private const float CompactFontScale = 1.00f;
        private readonly AppController _controller;
        private readonly PaymentOrder _order;
        /// <summary>
        /// Because the timer is stopped during each poll, the 2.5-second wait counts from the end
        /// of the previous request.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 2500 };
        private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 58, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Muted, BackColor = Theme.Background, Font = Theme.UiFont(8.7f, FontStyle.Bold) };
        /// <summary>
        /// _polling blocks a second poll from starting while one is awaiting. _terminal stops the
        /// timer from being restarted.
        /// </summary>
        private bool _polling;
        private bool _terminal;
        private readonly CancellationTokenSource _closed = new();
        /// <summary>
        /// Guards against the cleanup in Dispose running twice.
        /// </summary>
        private bool _resourcesDisposed;

        public PaymentDialog(AppController controller, PaymentOrder order)
        {
            _controller = controller; _order = order;
            AutoScaleMode = AutoScaleMode.Dpi; DoubleBuffered = true; ResizeRedraw = true;
            Text = "会员支付"; ClientSize = new Size(520, 620); StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; BackColor = Theme.Background; ForeColor = Theme.Text; Icon = Theme.AppIcon; Theme.EnableDarkTitleBar(this);
            Controls.Add(_status);
            Controls.Add(new RainbowLabel
            {
                Dock = DockStyle.Top,
                Height = 82,
                Text = $"{order.PlanName}　¥{order.AmountFen / 100d:0.00}",
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Theme.Text,
                BackColor = Theme.Background,
                GradientColors = Theme.SpectrumColors(Theme.StableSpectrumIndex(order.PlanName)),
                Font = Theme.UiFont(16, FontStyle.Bold)
            });
            // The match ignores case. Every other method value gets the browser-link layout.
            if (order.Method.Equals("wechat", StringComparison.OrdinalIgnoreCase))
                BuildWechat();
            else
                BuildAlipay();
            _status.Text = "正在等待支付结果…";
            // The async lambda has no caller to catch exceptions, so PollAsync handles its own
            // errors.
            _timer.Tick += async (_, _) => await PollAsync();
            // Polling begins only after the form is first shown.
            Shown += (_, _) => _timer.Start();
            Theme.ApplyToTree(this);
            // Scaling runs after all controls are added so every bound is shrunk. The client size
            // is then set explicitly to the scaled design size.
            Scale(new SizeF(CompactScale, CompactScale));
            Theme.ScaleFonts(this, CompactFontScale);
            ClientSize = new Size((int)Math.Round(520 * CompactScale), (int)Math.Round(620 * CompactScale));

        }

        private void BuildWechat()
        {
            var panel = Theme.Card(380, 380, true);
            panel.SetBounds(70, 92, 380, 380);
            var picture = new PictureBox { Left = 30, Top = 30, Width = 320, Height = 320, BackColor = Color.White, SizeMode = PictureBoxSizeMode.Zoom };
            panel.Controls.Add(picture);
            Controls.Add(panel);
            Controls.Add(new Label { Left = 60, Top = 492, Width = 400, Height = 52, Text = "请使用微信扫描完整二维码付款\r\n支付成功后会员权益将自动生效", TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Muted, Font = Theme.UiFont(9, FontStyle.Bold) });
            // The QR code is fetched on Shown. This handler is added before the constructor's
            // timer handler, so both run on the first show.
            Shown += async (_, _) =>
            {
                try
                {
                    _status.Text = "正在获取微信支付二维码…";
                    var svg = await _controller.GetCurrentOrderQrAsync();
                    // The dialog may close during any await, so cancellation is checked after each
                    // one. A bitmap finished after closing is disposed rather than shown.
                    if (_closed.IsCancellationRequested) return;
                    // Rendering runs off the UI thread at 320 pixels, which matches the picture
                    // box size.
                    var bitmap = await Task.Run(() => QrSvgRenderer.Render(svg, 320), _closed.Token);
                    if (_closed.IsCancellationRequested) { bitmap.Dispose(); return; }
                    // The previous image is disposed before being replaced.
                    picture.Image?.Dispose();
                    picture.Image = bitmap;
                    _status.Text = "请扫码付款，客户端正在自动确认支付结果…";
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception exception)
                {
                    _status.Text = "二维码加载失败：" + exception.Message;
                }
            };
            // The displayed bitmap is owned here and released when the form closes.
            FormClosed += (_, _) => picture.Image?.Dispose();
        }

        private void BuildAlipay()
        {
            var panel = Theme.Card(300, 390, true);
            panel.SetBounds(65, 125, 390, 300);
            panel.Controls.Add(new RainbowLabel
            {
                Left = 28,
                Top = 34,
                Width = 330,
                Height = 36,
                Text = "支付宝安全收银台",
                ForeColor = Theme.Text,
                GradientColors = Theme.SpectrumColors(Theme.StableSpectrumIndex("支付宝安全收银台")),
                Font = Theme.UiFont(16, FontStyle.Bold)
            });
            panel.Controls.Add(new Label { Left = 28, Top = 92, Width = 330, Height = 65, Text = "付款页面将在系统默认浏览器中打开。\r\n完成支付后请返回客户端。", ForeColor = Theme.Muted, Font = Theme.UiFont(9, FontStyle.Bold) });
            // The click does nothing when the order has no payment URL.
            var open = Theme.PrimaryButton("打开支付宝付款", (_, _) => { if (!string.IsNullOrWhiteSpace(_order.PaymentUrl)) WindowsIntegration.OpenPaymentUrl(_order.PaymentUrl); });
            open.SetBounds(28, 190, 170, 46);
            panel.Controls.Add(open);
            Controls.Add(panel);
        }

        private async Task PollAsync()
        {
            if (_polling || _closed.IsCancellationRequested) return;
            // Stopping the timer here keeps ticks from piling up while the refresh is awaited.
            _polling = true; _timer.Stop();
            try
            {
                var order = await _controller.RefreshOrderAsync();
                var state = PaymentStatus.Parse(order.Status);
                _status.Text = state switch
                {
                    PaymentState.Paid => _controller.HasActiveMembership ? "支付成功，会员权益已生效。" : "支付成功，会员权益正在同步，请稍后刷新资料。",
                    PaymentState.Failed => "支付失败" + FormatError(order.ErrorMessage),
                    PaymentState.Cancelled => "订单已取消。",
                    PaymentState.Expired => "订单已关闭或过期，请重新下单。",
                    _ => "正在等待支付结果…"
                };
                // After a terminal state, the finally block no longer restarts the timer. Errors
                // and unfinished states keep polling.
                _terminal = PaymentStatus.IsTerminal(state);
                if (state == PaymentState.Paid)
                {
                    // The short pause lets the success text be seen. If the dialog closes
                    // meanwhile, the cancelled delay throws and the exception is swallowed below.
                    await Task.Delay(600, _closed.Token);
                    // Setting DialogResult on a modal form closes it.
                    DialogResult = DialogResult.OK;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { _status.Text = "查询支付状态失败：" + exception.Message; }
            finally { _polling = false; if (!_terminal && !_closed.IsCancellationRequested && !IsDisposed) _timer.Start(); }
        }

        /// <summary>
        /// A null or blank message gives "。" and " timeout " gives "：timeout", so the failure
        /// sentence always ends properly.
        /// </summary>
        private static string FormatError(string? message) => string.IsNullOrWhiteSpace(message) ? "。" : "：" + message.Trim();

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_resourcesDisposed)
            {
                _resourcesDisposed = true;
                // Cancellation comes before disposal so pending continuations see
                // IsCancellationRequested and return early.
                _closed.Cancel();
                _timer.Stop(); _timer.Dispose(); _closed.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

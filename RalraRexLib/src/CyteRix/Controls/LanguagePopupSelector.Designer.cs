using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CyteRix.Controls
{
    partial class LanguagePopupSelector
    {
        #region fields ( 4 )

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private RalraRex.Controls.FastDrawPictureBox fastDrawPictureBox1;
        private RalraRex.Controls.SkinV2.ShadowLabel shadowLabel1;
        private System.Windows.Forms.ImageList imageList;

        #endregion fields

        #region Protected Methods ( 1 )

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion Protected Methods

        #region Private Methods ( 1 )

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LanguagePopupSelector));
            this.shadowLabel1 = new RalraRex.Controls.SkinV2.ShadowLabel();
            this.fastDrawPictureBox1 = new RalraRex.Controls.FastDrawPictureBox();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.SuspendLayout();
            // 
            // shadowLabel1
            // 
            this.shadowLabel1.antiAlias = false;
            this.shadowLabel1.autoSize = true;
            this.shadowLabel1.BackColor = System.Drawing.Color.Transparent;
            this.shadowLabel1.drawShadow = true;
            this.shadowLabel1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.shadowLabel1.ForeColor = System.Drawing.Color.Blue;
            this.shadowLabel1.gradientColor = System.Drawing.SystemColors.ControlText;
            this.shadowLabel1.Location = new System.Drawing.Point(26, 2);
            this.shadowLabel1.Name = "shadowLabel1";
            this.shadowLabel1.Size = new System.Drawing.Size(62, 15);
            this.shadowLabel1.TabIndex = 1;
            this.shadowLabel1.text = "language..";
            this.shadowLabel1.textAlignment = System.Drawing.ContentAlignment.MiddleLeft;
            this.shadowLabel1.useGradient = false;
            // 
            // fastDrawPictureBox1
            // 
            this.fastDrawPictureBox1.BackColor = Color.Transparent;
            this.fastDrawPictureBox1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.fastDrawPictureBox1.Location = new System.Drawing.Point(6, 4);
            this.fastDrawPictureBox1.Margin = new System.Windows.Forms.Padding(0);
            this.fastDrawPictureBox1.Name = "fastDrawPictureBox1";
            this.fastDrawPictureBox1.Size = new System.Drawing.Size(16, 11);
            this.fastDrawPictureBox1.TabIndex = 0;
            // 
            // imageList
            // 
            global::CyteRix.Properties.Resources.addBlankImages(this.imageList, 247);
            this.imageList.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList.Images.SetKeyName(0, "ad.png");
            this.imageList.Images.SetKeyName(1, "ae.png");
            this.imageList.Images.SetKeyName(2, "af.png");
            this.imageList.Images.SetKeyName(3, "ag.png");
            this.imageList.Images.SetKeyName(4, "ai.png");
            this.imageList.Images.SetKeyName(5, "al.png");
            this.imageList.Images.SetKeyName(6, "am.png");
            this.imageList.Images.SetKeyName(7, "an.png");
            this.imageList.Images.SetKeyName(8, "ao.png");
            this.imageList.Images.SetKeyName(9, "ar.png");
            this.imageList.Images.SetKeyName(10, "as.png");
            this.imageList.Images.SetKeyName(11, "at.png");
            this.imageList.Images.SetKeyName(12, "au.png");
            this.imageList.Images.SetKeyName(13, "aw.png");
            this.imageList.Images.SetKeyName(14, "ax.png");
            this.imageList.Images.SetKeyName(15, "az.png");
            this.imageList.Images.SetKeyName(16, "ba.png");
            this.imageList.Images.SetKeyName(17, "bb.png");
            this.imageList.Images.SetKeyName(18, "bd.png");
            this.imageList.Images.SetKeyName(19, "be.png");
            this.imageList.Images.SetKeyName(20, "bf.png");
            this.imageList.Images.SetKeyName(21, "bg.png");
            this.imageList.Images.SetKeyName(22, "bh.png");
            this.imageList.Images.SetKeyName(23, "bi.png");
            this.imageList.Images.SetKeyName(24, "bj.png");
            this.imageList.Images.SetKeyName(25, "bm.png");
            this.imageList.Images.SetKeyName(26, "bn.png");
            this.imageList.Images.SetKeyName(27, "bo.png");
            this.imageList.Images.SetKeyName(28, "br.png");
            this.imageList.Images.SetKeyName(29, "bs.png");
            this.imageList.Images.SetKeyName(30, "bt.png");
            this.imageList.Images.SetKeyName(31, "bv.png");
            this.imageList.Images.SetKeyName(32, "bw.png");
            this.imageList.Images.SetKeyName(33, "by.png");
            this.imageList.Images.SetKeyName(34, "bz.png");
            this.imageList.Images.SetKeyName(35, "ca.png");
            this.imageList.Images.SetKeyName(36, "catalonia.png");
            this.imageList.Images.SetKeyName(37, "cc.png");
            this.imageList.Images.SetKeyName(38, "cd.png");
            this.imageList.Images.SetKeyName(39, "cf.png");
            this.imageList.Images.SetKeyName(40, "cg.png");
            this.imageList.Images.SetKeyName(41, "ch.png");
            this.imageList.Images.SetKeyName(42, "ci.png");
            this.imageList.Images.SetKeyName(43, "ck.png");
            this.imageList.Images.SetKeyName(44, "cl.png");
            this.imageList.Images.SetKeyName(45, "cm.png");
            this.imageList.Images.SetKeyName(46, "cn.png");
            this.imageList.Images.SetKeyName(47, "co.png");
            this.imageList.Images.SetKeyName(48, "cr.png");
            this.imageList.Images.SetKeyName(49, "cs.png");
            this.imageList.Images.SetKeyName(50, "cu.png");
            this.imageList.Images.SetKeyName(51, "cv.png");
            this.imageList.Images.SetKeyName(52, "cx.png");
            this.imageList.Images.SetKeyName(53, "cy.png");
            this.imageList.Images.SetKeyName(54, "cz.png");
            this.imageList.Images.SetKeyName(55, "de.png");
            this.imageList.Images.SetKeyName(56, "dj.png");
            this.imageList.Images.SetKeyName(57, "dk.png");
            this.imageList.Images.SetKeyName(58, "dm.png");
            this.imageList.Images.SetKeyName(59, "do.png");
            this.imageList.Images.SetKeyName(60, "dz.png");
            this.imageList.Images.SetKeyName(61, "ec.png");
            this.imageList.Images.SetKeyName(62, "ee.png");
            this.imageList.Images.SetKeyName(63, "eg.png");
            this.imageList.Images.SetKeyName(64, "eh.png");
            this.imageList.Images.SetKeyName(65, "england.png");
            this.imageList.Images.SetKeyName(66, "er.png");
            this.imageList.Images.SetKeyName(67, "es.png");
            this.imageList.Images.SetKeyName(68, "et.png");
            this.imageList.Images.SetKeyName(69, "europeanunion.png");
            this.imageList.Images.SetKeyName(70, "fam.png");
            this.imageList.Images.SetKeyName(71, "fi.png");
            this.imageList.Images.SetKeyName(72, "fj.png");
            this.imageList.Images.SetKeyName(73, "fk.png");
            this.imageList.Images.SetKeyName(74, "fm.png");
            this.imageList.Images.SetKeyName(75, "fo.png");
            this.imageList.Images.SetKeyName(76, "fr.png");
            this.imageList.Images.SetKeyName(77, "ga.png");
            this.imageList.Images.SetKeyName(78, "gb.png");
            this.imageList.Images.SetKeyName(79, "gd.png");
            this.imageList.Images.SetKeyName(80, "ge.png");
            this.imageList.Images.SetKeyName(81, "gf.png");
            this.imageList.Images.SetKeyName(82, "gh.png");
            this.imageList.Images.SetKeyName(83, "gi.png");
            this.imageList.Images.SetKeyName(84, "gl.png");
            this.imageList.Images.SetKeyName(85, "gm.png");
            this.imageList.Images.SetKeyName(86, "gn.png");
            this.imageList.Images.SetKeyName(87, "gp.png");
            this.imageList.Images.SetKeyName(88, "gq.png");
            this.imageList.Images.SetKeyName(89, "gr.png");
            this.imageList.Images.SetKeyName(90, "gs.png");
            this.imageList.Images.SetKeyName(91, "gt.png");
            this.imageList.Images.SetKeyName(92, "gu.png");
            this.imageList.Images.SetKeyName(93, "gw.png");
            this.imageList.Images.SetKeyName(94, "gy.png");
            this.imageList.Images.SetKeyName(95, "hk.png");
            this.imageList.Images.SetKeyName(96, "hm.png");
            this.imageList.Images.SetKeyName(97, "hn.png");
            this.imageList.Images.SetKeyName(98, "hr.png");
            this.imageList.Images.SetKeyName(99, "ht.png");
            this.imageList.Images.SetKeyName(100, "hu.png");
            this.imageList.Images.SetKeyName(101, "id.png");
            this.imageList.Images.SetKeyName(102, "ie.png");
            this.imageList.Images.SetKeyName(103, "il.png");
            this.imageList.Images.SetKeyName(104, "in.png");
            this.imageList.Images.SetKeyName(105, "io.png");
            this.imageList.Images.SetKeyName(106, "iq.png");
            this.imageList.Images.SetKeyName(107, "ir.png");
            this.imageList.Images.SetKeyName(108, "is.png");
            this.imageList.Images.SetKeyName(109, "it.png");
            this.imageList.Images.SetKeyName(110, "jm.png");
            this.imageList.Images.SetKeyName(111, "jo.png");
            this.imageList.Images.SetKeyName(112, "jp.png");
            this.imageList.Images.SetKeyName(113, "ke.png");
            this.imageList.Images.SetKeyName(114, "kg.png");
            this.imageList.Images.SetKeyName(115, "kh.png");
            this.imageList.Images.SetKeyName(116, "ki.png");
            this.imageList.Images.SetKeyName(117, "km.png");
            this.imageList.Images.SetKeyName(118, "kn.png");
            this.imageList.Images.SetKeyName(119, "kp.png");
            this.imageList.Images.SetKeyName(120, "kr.png");
            this.imageList.Images.SetKeyName(121, "kw.png");
            this.imageList.Images.SetKeyName(122, "ky.png");
            this.imageList.Images.SetKeyName(123, "kz.png");
            this.imageList.Images.SetKeyName(124, "la.png");
            this.imageList.Images.SetKeyName(125, "lb.png");
            this.imageList.Images.SetKeyName(126, "lc.png");
            this.imageList.Images.SetKeyName(127, "li.png");
            this.imageList.Images.SetKeyName(128, "lk.png");
            this.imageList.Images.SetKeyName(129, "lr.png");
            this.imageList.Images.SetKeyName(130, "ls.png");
            this.imageList.Images.SetKeyName(131, "lt.png");
            this.imageList.Images.SetKeyName(132, "lu.png");
            this.imageList.Images.SetKeyName(133, "lv.png");
            this.imageList.Images.SetKeyName(134, "ly.png");
            this.imageList.Images.SetKeyName(135, "ma.png");
            this.imageList.Images.SetKeyName(136, "mc.png");
            this.imageList.Images.SetKeyName(137, "md.png");
            this.imageList.Images.SetKeyName(138, "me.png");
            this.imageList.Images.SetKeyName(139, "mg.png");
            this.imageList.Images.SetKeyName(140, "mh.png");
            this.imageList.Images.SetKeyName(141, "mk.png");
            this.imageList.Images.SetKeyName(142, "ml.png");
            this.imageList.Images.SetKeyName(143, "mm.png");
            this.imageList.Images.SetKeyName(144, "mn.png");
            this.imageList.Images.SetKeyName(145, "mo.png");
            this.imageList.Images.SetKeyName(146, "mp.png");
            this.imageList.Images.SetKeyName(147, "mq.png");
            this.imageList.Images.SetKeyName(148, "mr.png");
            this.imageList.Images.SetKeyName(149, "ms.png");
            this.imageList.Images.SetKeyName(150, "mt.png");
            this.imageList.Images.SetKeyName(151, "mu.png");
            this.imageList.Images.SetKeyName(152, "mv.png");
            this.imageList.Images.SetKeyName(153, "mw.png");
            this.imageList.Images.SetKeyName(154, "mx.png");
            this.imageList.Images.SetKeyName(155, "my.png");
            this.imageList.Images.SetKeyName(156, "mz.png");
            this.imageList.Images.SetKeyName(157, "na.png");
            this.imageList.Images.SetKeyName(158, "nc.png");
            this.imageList.Images.SetKeyName(159, "ne.png");
            this.imageList.Images.SetKeyName(160, "nf.png");
            this.imageList.Images.SetKeyName(161, "ng.png");
            this.imageList.Images.SetKeyName(162, "ni.png");
            this.imageList.Images.SetKeyName(163, "nl.png");
            this.imageList.Images.SetKeyName(164, "no.png");
            this.imageList.Images.SetKeyName(165, "np.png");
            this.imageList.Images.SetKeyName(166, "nr.png");
            this.imageList.Images.SetKeyName(167, "nu.png");
            this.imageList.Images.SetKeyName(168, "nz.png");
            this.imageList.Images.SetKeyName(169, "om.png");
            this.imageList.Images.SetKeyName(170, "pa.png");
            this.imageList.Images.SetKeyName(171, "pe.png");
            this.imageList.Images.SetKeyName(172, "pf.png");
            this.imageList.Images.SetKeyName(173, "pg.png");
            this.imageList.Images.SetKeyName(174, "ph.png");
            this.imageList.Images.SetKeyName(175, "pk.png");
            this.imageList.Images.SetKeyName(176, "pl.png");
            this.imageList.Images.SetKeyName(177, "pm.png");
            this.imageList.Images.SetKeyName(178, "pn.png");
            this.imageList.Images.SetKeyName(179, "pr.png");
            this.imageList.Images.SetKeyName(180, "ps.png");
            this.imageList.Images.SetKeyName(181, "pt.png");
            this.imageList.Images.SetKeyName(182, "pw.png");
            this.imageList.Images.SetKeyName(183, "py.png");
            this.imageList.Images.SetKeyName(184, "qa.png");
            this.imageList.Images.SetKeyName(185, "re.png");
            this.imageList.Images.SetKeyName(186, "ro.png");
            this.imageList.Images.SetKeyName(187, "rs.png");
            this.imageList.Images.SetKeyName(188, "ru.png");
            this.imageList.Images.SetKeyName(189, "rw.png");
            this.imageList.Images.SetKeyName(190, "sa.png");
            this.imageList.Images.SetKeyName(191, "sb.png");
            this.imageList.Images.SetKeyName(192, "sc.png");
            this.imageList.Images.SetKeyName(193, "scotland.png");
            this.imageList.Images.SetKeyName(194, "sd.png");
            this.imageList.Images.SetKeyName(195, "se.png");
            this.imageList.Images.SetKeyName(196, "sg.png");
            this.imageList.Images.SetKeyName(197, "sh.png");
            this.imageList.Images.SetKeyName(198, "si.png");
            this.imageList.Images.SetKeyName(199, "sj.png");
            this.imageList.Images.SetKeyName(200, "sk.png");
            this.imageList.Images.SetKeyName(201, "sl.png");
            this.imageList.Images.SetKeyName(202, "sm.png");
            this.imageList.Images.SetKeyName(203, "sn.png");
            this.imageList.Images.SetKeyName(204, "so.png");
            this.imageList.Images.SetKeyName(205, "sr.png");
            this.imageList.Images.SetKeyName(206, "st.png");
            this.imageList.Images.SetKeyName(207, "sv.png");
            this.imageList.Images.SetKeyName(208, "sy.png");
            this.imageList.Images.SetKeyName(209, "sz.png");
            this.imageList.Images.SetKeyName(210, "tc.png");
            this.imageList.Images.SetKeyName(211, "td.png");
            this.imageList.Images.SetKeyName(212, "tf.png");
            this.imageList.Images.SetKeyName(213, "tg.png");
            this.imageList.Images.SetKeyName(214, "th.png");
            this.imageList.Images.SetKeyName(215, "tj.png");
            this.imageList.Images.SetKeyName(216, "tk.png");
            this.imageList.Images.SetKeyName(217, "tl.png");
            this.imageList.Images.SetKeyName(218, "tm.png");
            this.imageList.Images.SetKeyName(219, "tn.png");
            this.imageList.Images.SetKeyName(220, "to.png");
            this.imageList.Images.SetKeyName(221, "tr.png");
            this.imageList.Images.SetKeyName(222, "tt.png");
            this.imageList.Images.SetKeyName(223, "tv.png");
            this.imageList.Images.SetKeyName(224, "tw.png");
            this.imageList.Images.SetKeyName(225, "tz.png");
            this.imageList.Images.SetKeyName(226, "ua.png");
            this.imageList.Images.SetKeyName(227, "ug.png");
            this.imageList.Images.SetKeyName(228, "um.png");
            this.imageList.Images.SetKeyName(229, "us.png");
            this.imageList.Images.SetKeyName(230, "uy.png");
            this.imageList.Images.SetKeyName(231, "uz.png");
            this.imageList.Images.SetKeyName(232, "va.png");
            this.imageList.Images.SetKeyName(233, "vc.png");
            this.imageList.Images.SetKeyName(234, "ve.png");
            this.imageList.Images.SetKeyName(235, "vg.png");
            this.imageList.Images.SetKeyName(236, "vi.png");
            this.imageList.Images.SetKeyName(237, "vn.png");
            this.imageList.Images.SetKeyName(238, "vu.png");
            this.imageList.Images.SetKeyName(239, "wales.png");
            this.imageList.Images.SetKeyName(240, "wf.png");
            this.imageList.Images.SetKeyName(241, "ws.png");
            this.imageList.Images.SetKeyName(242, "ye.png");
            this.imageList.Images.SetKeyName(243, "yt.png");
            this.imageList.Images.SetKeyName(244, "za.png");
            this.imageList.Images.SetKeyName(245, "zm.png");
            this.imageList.Images.SetKeyName(246, "zw.png");
            // 
            // LanguagePopupSelector
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.shadowLabel1);
            this.Controls.Add(this.fastDrawPictureBox1);
            this.Name = "LanguagePopupSelector";
            this.Size = new System.Drawing.Size(91, 20);
            this.ResumeLayout(false);
        }

        #endregion Private Methods
    }
}
